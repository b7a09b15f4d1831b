/*
 * Routes symbol-browsing requests to a separate helper process over anonymous pipes, through one
 * shared instance for the whole engine. Each operation writes a command id, an object handle and
 * any arguments, flushes, then reads a status word and any payload. Every exchange runs inside
 * ProcCall under one lock, so requests and replies from different threads cannot interleave on the
 * pipe. AssureProcess starts the helper on demand and again after it has exited, and returned
 * handles carry the id of the process that issued them. On engine exit an Exit command is sent and
 * the connection is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.DataSourcesProviderSymbolic.DataModel;
using PELTELOR.ElreVia.IECVarAccessCommon;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.IecVarAccessBrowse
{
    internal class IecVarAccessBrowsingProxy
    {
        /// <summary>
        /// Sentinel passed by BrowsingCreate so that AssureProcess skips the process-id check,
        /// because a new object has no owning process yet.
        /// </summary>
        private const int UndefinedProcessId = -1;

        /// <summary>
        /// The constructor subscribes to engine exit, so the shutdown handling is set up when this
        /// instance is first created.
        /// </summary>
        internal static readonly IecVarAccessBrowsingProxy Singleton = new IecVarAccessBrowsingProxy();

        /// <summary>
        /// Serializes every request/response exchange in ProcCall; two threads writing commands at
        /// once would mix their bytes and read each other's replies.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null until the first AssureProcess, and null again after shutdown or after a failed call
        /// finds that the helper process has exited.
        /// </summary>
        private Connection _connection;
        /// <summary>
        /// Set only by the engine-exit handler and never reset.
        /// </summary>
        private bool _shutdown;

        internal bool IsShutdown { get { return _shutdown; } }

        private IecVarAccessBrowsingProxy()
        {
            APEnvironment.Engine.Exiting += OnEngineExiting;
        }

        /// <summary>
        /// Starts a new helper when there is none or the previous one has exited; in that case
        /// processId is not compared. Otherwise a handle issued by another process is rejected: a
        /// handle from process 4100 sent while 5200 is running throws.
        /// </summary>
        private void AssureProcess(int processId)
        {
            if (_connection == null || _connection.Exited)
            {
                _connection = new Connection();
            }
            else if (_connection.ProcessId != processId && processId != UndefinedProcessId)
            {
                throw new Exception("IecVarAccessBrowsing-Process instance not matching");
            }
        }

        /// <summary>
        /// Marks shutdown before sending Exit, so IsShutdown is already true while the helper is
        /// being told to stop.
        /// </summary>
        private void OnEngineExiting()
        {
            _shutdown = true;
            if (_connection != null)
            {
                ShutdownConnection();
            }
        }

        /// <summary>
        /// Sends Exit without reading any reply, then clears the connection inside the same locked
        /// call.
        /// </summary>
        private void ShutdownConnection()
        {
            ProcCall(() =>
            {
                WriteCommandId(ProxyCommandId.Exit);
                _connection.FlushWriter();
                _connection = null;
            });
        }

        #region Communication

        /// <summary>
        /// Command ids go on the wire as 32-bit unsigned integers, written little-endian by
        /// BinaryWriter.
        /// </summary>
        private void WriteCommandId(ProxyCommandId id)
        {
            _connection.Writer.Write((UInt32)id);
        }

        /// <summary>
        /// Reads the status word that follows a command. LoginFailure and NotAuthenticated raise a
        /// separate login exception so callers can tell them apart, and any other non-OK code is
        /// carried in the general exception together with the operation name.
        /// </summary>
        private void CheckResult(string operation)
        {
            ErrorCodes res = ReadResult();
            if (res != ErrorCodes.OK)
            {
                if (res == ErrorCodes.LoginFailure || res == ErrorCodes.NotAuthenticated)
                {
                    throw new IecVarAccessBrowsingLoginException(operation);
                }
                else
                {
                    throw new IecVarAccessBrowsingException(res, operation);
                }
            }
        }

        private ErrorCodes ReadResult()
        {
            return (ErrorCodes)_connection.Reader.ReadUInt32();
        }

        /// <summary>
        /// Still consumes the status word so the stream stays aligned for the next reply.
        /// </summary>
        private void IgnoreResult()
        {
            ReadResult();
        }

        /// <summary>
        /// Runs one exchange under the lock. If it throws and the helper has exited, the connection
        /// is cleared so the next AssureProcess starts a fresh process. If the helper is still
        /// alive, the connection is kept. The exception is always rethrown.
        /// </summary>
        private T ProcCall<T>(Func<T> func)
        {
            lock (_lock)
            {
                try
                {
                    return func();
                }
                catch
                {
                    if (_connection != null && _connection.Exited)
                    {
                        _connection = null;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Wraps a void exchange in the generic overload; the dummy 0 is discarded.
        /// </summary>
        private void ProcCall(Action action)
        {
            ProcCall(() =>
            {
                action();
                return 0;
            });
        }

        #endregion

        /// <summary>
        /// Owns one helper process and the reader and writer on its pipes.
        /// </summary>
        private class Connection
        {
            private readonly SimpleAnonPipeIPCClient _client;

            internal Connection()
            {
                string file;
                // The executable path comes from an OEM customization value when one is set,
                // otherwise from the default executable in Common32Folder.
                if (((IEngine3)APEnvironment.Engine).OEMCustomization.HasValue(
                    "DataSourcesProviderSymbolic",
                    "IecVarAccessBrowsingProxy"))
                {
                    file = ((IEngine3)APEnvironment.Engine).OEMCustomization.GetStringValue(
                        "DataSourcesProviderSymbolic",
                        "IecVarAccessBrowsingProxy");
                }
                else
                {
                    file = Path.Combine(ComponentManager.Singleton.Common32Folder,
                        "IecVarAccessBrowsingProxy.exe");
                }

                // Only the presence of each variable matters; any value, even empty, turns tracing
                // on.
                bool traceErrors = Environment.GetEnvironmentVariable("ELREVIA_IECVARACCPROXY_TRACEERRORS") != null;
                bool logTrace = Environment.GetEnvironmentVariable("ELREVIA_IECVARACCPROXY_TRACE") != null;
                _client = new SimpleAnonPipeIPCClient(file, traceErrors, logTrace);
            }

            internal int ProcessId { get { return _client.Process.Id; } }

            internal BinaryReader Reader { get { return _client.Reader; } }

            internal BinaryWriter Writer { get { return _client.Writer; } }

            internal void FlushWriter()
            {
                Writer.Flush();
            }

            internal bool Exited { get { return _client.Process.HasExited; } }
        }

        /// <summary>
        /// Reply is a status word followed by a 64-bit handle. The handle is paired with the
        /// current process id so later calls can check that it belongs to the running helper.
        /// </summary>
        internal IecVarAccessBrowsingProxyObject BrowsingCreate()
        {
            AssureProcess(UndefinedProcessId);
            return ProcCall(() =>
            {
                WriteCommandId(ProxyCommandId.BrowsingCreate);
                _connection.FlushWriter();
                CheckResult("Create");
                return new IecVarAccessBrowsingProxyObject(_connection.Reader.ReadUInt64(), _connection.ProcessId);
            });
        }

        /// <summary>
        /// Goes through the destroy helper, which never starts a process just to release a handle.
        /// </summary>
        internal void BrowsingDestroy(IecVarAccessBrowsingProxyObject browsing)
        {
            HelpDestroyObjectCommand(browsing, ProxyCommandId.BrowsingDestroy);
        }

        internal void BrowsingConfigure(IecVarAccessBrowsingProxyObject browsing, string ini)
        {
            HelpSingleStringCommand(browsing, ProxyCommandId.BrowsingConfigure, ini, "Configure");
        }

        internal void BrowsingSetLogFile(IecVarAccessBrowsingProxyObject browsing, string logFile)
        {
            HelpSingleStringCommand(browsing, ProxyCommandId.BrowsingSetLogFile, logFile, "SetLogFile");
        }

        internal void BrowsingConnect(IecVarAccessBrowsingProxyObject browsing)
        {
            HelpSimpleCommand(browsing, ProxyCommandId.BrowsingConnect, "Connect");
        }

        internal void BrowsingDisconnect(IecVarAccessBrowsingProxyObject browsing)
        {
            HelpSimpleCommand(browsing, ProxyCommandId.BrowsingDisconnect, "Disconnect");
        }

        /// <summary>
        /// Returns the status code instead of throwing, since CheckResult is not called. The
        /// request is the command id, the handle and both paths as length-prefixed strings.
        /// </summary>
        internal ErrorCodes BrowsingUploadFile(IecVarAccessBrowsingProxyObject browsing, string filepathPlc, string filepathHost)
        {
            return ProcCall(() =>
            {
                AssureProcess(browsing.ProcessId);
                WriteCommandId(ProxyCommandId.BrowsingUploadFile);
                _connection.Writer.Write(browsing.Handle);
                _connection.Writer.Write(filepathPlc);
                _connection.Writer.Write(filepathHost);
                _connection.FlushWriter();
                return ReadResult();
            });
        }

        /// <summary>
        /// Returns a separate browse-result object; the getter methods below read from it and
        /// BrowseFinish releases it.
        /// </summary>
        internal IecVarAccessBrowsingProxyObject BrowseStart(IecVarAccessBrowsingProxyObject browsing)
        {
            return ProcCall(() =>
            {
                AssureProcess(browsing.ProcessId);
                WriteCommandId(ProxyCommandId.BrowseStart);
                _connection.Writer.Write(browsing.Handle);
                _connection.FlushWriter();
                CheckResult("Browse");
                return new IecVarAccessBrowsingProxyObject(_connection.Reader.ReadUInt64(), _connection.ProcessId);
            });
        }

        internal void BrowseFinish(IecVarAccessBrowsingProxyObject browseResult)
        {
            HelpDestroyObjectCommand(browseResult, ProxyCommandId.BrowseFinish);
        }

        internal IecVarAccessBrowsingSymbolInfo[] BrowseGetVariableInfos(IecVarAccessBrowsingProxyObject browseResult)
        {
            return ProcCall(() =>
            {
                AssureProcess(browseResult.ProcessId);
                WriteCommandId(ProxyCommandId.BrowseGetVariableInfos);
                _connection.Writer.Write(browseResult.Handle);
                _connection.FlushWriter();
                CheckResult("GetVariableInfos");

                // A count follows, then one record per symbol: name, type, size, flags and access.
                // A count of zero yields an empty array.
                uint count = _connection.Reader.ReadUInt32();

                IecVarAccessBrowsingSymbolInfo[] infos = new IecVarAccessBrowsingSymbolInfo[count];
                for (uint i = 0; i < count; ++i)
                {
                    string name = _connection.Reader.ReadString();
                    string type = _connection.Reader.ReadString();
                    uint size = _connection.Reader.ReadUInt32();
                    uint flags = _connection.Reader.ReadUInt32();
                    uint access = _connection.Reader.ReadUInt32();

                    // Access arrives as 32 bits but is narrowed to a char. The constructor takes
                    // size before type, unlike the order on the wire.
                    infos[i] = new IecVarAccessBrowsingSymbolInfo(name, size, type, flags, (char)access);
                }

                return infos;
            });
        }

        internal PlcHandlerEnumType[] BrowseGetEnumTypeInfos(IecVarAccessBrowsingProxyObject browseResult)
        {
            return ProcCall(() =>
            {
                AssureProcess(browseResult.ProcessId);
                WriteCommandId(ProxyCommandId.BrowseGetEnumTypeInfos);
                _connection.Writer.Write(browseResult.Handle);
                _connection.FlushWriter();
                CheckResult("GetEnumTypeInfos");

                // A count follows, then for each enum type its header and directly after it that
                // type's values.
                uint count = _connection.Reader.ReadUInt32();

                PlcHandlerEnumType[] enumTypes = new PlcHandlerEnumType[count];
                for (uint i = 0; i < count; ++i)
                {
                    string name = _connection.Reader.ReadString();
                    string basetype = _connection.Reader.ReadString();
                    uint size = _connection.Reader.ReadUInt32();
                    uint valueCount = _connection.Reader.ReadUInt32();

                    // The values must be read here, before the next type's name, because on the
                    // wire they sit between one type header and the next.
                    PlcHandlerEnumValue[] enumValues = ReadEnumValues(valueCount, basetype);
                    enumTypes[i] = new PlcHandlerEnumType(name, basetype, (int)size, (int)valueCount, enumValues);
                }

                return enumTypes;
            });
        }

        /// <summary>
        /// Each value is a name followed by a raw 64-bit integer, which is converted according to
        /// the enum's base type.
        /// </summary>
        private PlcHandlerEnumValue[] ReadEnumValues(uint count, string basetype)
        {
            List<PlcHandlerEnumValue> enValues = new List<PlcHandlerEnumValue>();
            for (int i = 0; i < count; ++i)
            {
                string enField = _connection.Reader.ReadString();
                UInt64 enInt = _connection.Reader.ReadUInt64();

                enValues.Add(new PlcHandlerEnumValue(EnumValueConversionHelper.GetValueFromIecType(basetype, enInt), enField));
            }

            return enValues.ToArray();
        }

        /// <summary>
        /// Reply is a count followed by that many application names.
        /// </summary>
        internal string[] BrowseGetApplications(IecVarAccessBrowsingProxyObject browseResult)
        {
            return ProcCall(() =>
            {
                AssureProcess(browseResult.ProcessId);
                WriteCommandId(ProxyCommandId.BrowseGetApplications);
                _connection.Writer.Write(browseResult.Handle);
                _connection.FlushWriter();
                CheckResult("GetApplications");

                uint count = _connection.Reader.ReadUInt32();

                string[] applications = new string[count];
                for (uint i = 0; i < count; ++i)
                {
                    applications[i] = _connection.Reader.ReadString();
                }

                return applications;
            });
        }

        /// <summary>
        /// Shared shape for commands that send only a handle and expect nothing back but a status.
        /// </summary>
        private void HelpSimpleCommand(IecVarAccessBrowsingProxyObject browsing, ProxyCommandId cmd, string operation)
        {
            ProcCall(() =>
            {
                AssureProcess(browsing.ProcessId);
                WriteCommandId(cmd);
                _connection.Writer.Write(browsing.Handle);
                _connection.FlushWriter();
                CheckResult(operation);
            });
        }
        /// <summary>
        /// Skips sending when there is no connection and swallows every error, so releasing a
        /// handle never throws. Because the lambda catches its own exceptions, ProcCall never sees
        /// them and does not clear a dead connection here.
        /// </summary>
        private void HelpDestroyObjectCommand(IecVarAccessBrowsingProxyObject obj, ProxyCommandId cmd)
        {
            ProcCall(() =>
            {
                try
                {
                    if (_connection != null)
                    {
                        WriteCommandId(cmd);
                        _connection.Writer.Write(obj.Handle);
                        _connection.FlushWriter();
                        IgnoreResult();
                    }
                }
                catch
                {
                }
            });
        }
        /// <summary>
        /// Like HelpSimpleCommand, but one length-prefixed string is written after the handle.
        /// </summary>
        private void HelpSingleStringCommand(IecVarAccessBrowsingProxyObject browsing, ProxyCommandId cmd, string arg, string operation)
        {
            ProcCall(() =>
            {
                AssureProcess(browsing.ProcessId);
                WriteCommandId(cmd);
                _connection.Writer.Write(browsing.Handle);
                _connection.Writer.Write(arg);
                _connection.FlushWriter();
                CheckResult(operation);
            });
        }
    }
}

// Stand-in for the ElreVia proxy program IecVarAccessBrowsingProxy.exe and the PLC behind it.
// It takes the commands that IecVarAccessBrowsingProxy.cs writes to its standard input and answers on
// its standard output. The PLC is a text file (see SamplePlc/plc.sym), named by a SymbolFile= line of
// the ini text given to BrowsingConfigure; a relative path is taken from this program's folder.
using System;
using System.Collections.Generic;
using System.IO;
using PELTELOR.ElreVia.IECVarAccessCommon;

namespace IecVarAccessBrowsingProxy
{
    internal static class Program
    {
        /// <summary>What a symbol file holds: the entries of each kind, split into their fields</summary>
        private class Plc
        {
            internal string Folder;
            internal readonly List<string[]> Applications = new List<string[]>();
            internal readonly List<string[]> Variables = new List<string[]>();
            internal readonly List<string[]> EnumTypes = new List<string[]>();
        }

        private class Browsing
        {
            internal string SymbolFile;
            /// <summary>null while not connected</summary>
            internal Plc Plc;
        }

        private static readonly Dictionary<ulong, Browsing> s_browsings = new Dictionary<ulong, Browsing>();
        private static readonly Dictionary<ulong, Plc> s_browseResults = new Dictionary<ulong, Plc>();
        private static ulong s_nextHandle = 1;
        private static string s_logFile;
        private static BinaryReader s_in;
        private static BinaryWriter s_out;

        private static int Main()
        {
            s_in = new BinaryReader(Console.OpenStandardInput());
            s_out = new BinaryWriter(Console.OpenStandardOutput());
            try
            {
                while (true)
                {
                    ProxyCommandId command = (ProxyCommandId)s_in.ReadUInt32();
                    if (command == ProxyCommandId.Exit)
                    {
                        Log(command + " -> exit");
                        return 0;
                    }
                    ErrorCodes result = Execute(command);
                    s_out.Flush();
                    Log(command + " -> " + result);
                }
            }
            catch (EndOfStreamException)
            {
                return 0; // the host has gone
            }
        }

        private static void Log(string line)
        {
            if (s_logFile != null)
            {
                File.AppendAllText(s_logFile, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
        }

        private static ErrorCodes Execute(ProxyCommandId command)
        {
            if (command == ProxyCommandId.BrowsingCreate)
            {
                s_browsings.Add(s_nextHandle, new Browsing());
                Answer(ErrorCodes.OK);
                s_out.Write(s_nextHandle++);
                return ErrorCodes.OK;
            }

            ulong handle = s_in.ReadUInt64();
            string[] arguments = new string[command == ProxyCommandId.BrowsingUploadFile ? 2
                : command == ProxyCommandId.BrowsingConfigure || command == ProxyCommandId.BrowsingSetLogFile ? 1 : 0];
            for (int i = 0; i < arguments.Length; i++)
            {
                arguments[i] = s_in.ReadString();
            }

            // the commands on a browse result, and the destroying ones
            switch (command)
            {
                case ProxyCommandId.BrowsingDestroy:
                    return Answer(s_browsings.Remove(handle) ? ErrorCodes.OK : ErrorCodes.InvalidHandle);

                case ProxyCommandId.BrowseFinish:
                    return Answer(s_browseResults.Remove(handle) ? ErrorCodes.OK : ErrorCodes.InvalidHandle);

                case ProxyCommandId.BrowseGetApplications:
                case ProxyCommandId.BrowseGetVariableInfos:
                case ProxyCommandId.BrowseGetEnumTypeInfos:
                    Plc browseResult;
                    if (!s_browseResults.TryGetValue(handle, out browseResult))
                    {
                        return Answer(ErrorCodes.InvalidHandle);
                    }
                    Answer(ErrorCodes.OK);
                    WriteBrowseResult(command, browseResult);
                    return ErrorCodes.OK;
            }

            // the commands on a browsing
            Browsing browsing;
            if (!s_browsings.TryGetValue(handle, out browsing))
            {
                return Answer(ErrorCodes.InvalidHandle);
            }
            switch (command)
            {
                case ProxyCommandId.BrowsingConfigure:
                    foreach (string line in arguments[0].Split('\n'))
                    {
                        string[] keyValue = line.Trim().Split('=', 2);
                        if (keyValue.Length == 2 && keyValue[0].Trim().Equals("SymbolFile", StringComparison.OrdinalIgnoreCase))
                        {
                            browsing.SymbolFile = Path.Combine(AppContext.BaseDirectory, keyValue[1].Trim());
                        }
                    }
                    return Answer(browsing.SymbolFile == null ? ErrorCodes.NotConfigured : ErrorCodes.OK);

                case ProxyCommandId.BrowsingSetLogFile:
                    s_logFile = arguments[0];
                    return Answer(ErrorCodes.OK);

                case ProxyCommandId.BrowsingConnect:
                    if (browsing.SymbolFile == null)
                    {
                        return Answer(ErrorCodes.NotConfigured);
                    }
                    if (!File.Exists(browsing.SymbolFile))
                    {
                        return Answer(ErrorCodes.FileNotFound);
                    }
                    browsing.Plc = ReadSymbolFile(browsing.SymbolFile);
                    return Answer(ErrorCodes.OK);

                case ProxyCommandId.BrowsingDisconnect:
                    browsing.Plc = null;
                    return Answer(ErrorCodes.OK);

                case ProxyCommandId.BrowsingUploadFile:
                    if (browsing.Plc == null)
                    {
                        return Answer(ErrorCodes.NotAuthenticated);
                    }
                    string source = Path.Combine(browsing.Plc.Folder, arguments[0]);
                    if (!File.Exists(source))
                    {
                        return Answer(ErrorCodes.FileNotFound);
                    }
                    File.Copy(source, arguments[1], true);
                    return Answer(ErrorCodes.OK);

                case ProxyCommandId.BrowseStart:
                    if (browsing.Plc == null)
                    {
                        return Answer(ErrorCodes.NotAuthenticated);
                    }
                    s_browseResults.Add(s_nextHandle, browsing.Plc);
                    Answer(ErrorCodes.OK);
                    s_out.Write(s_nextHandle++);
                    return ErrorCodes.OK;

                default:
                    throw new InvalidDataException("Unknown command " + command);
            }
        }

        private static void WriteBrowseResult(ProxyCommandId command, Plc browseResult)
        {
            switch (command)
            {
                case ProxyCommandId.BrowseGetApplications:
                    s_out.Write((uint)browseResult.Applications.Count);
                    foreach (string[] application in browseResult.Applications)
                    {
                        s_out.Write(application[1]);
                    }
                    break;

                case ProxyCommandId.BrowseGetVariableInfos:
                    s_out.Write((uint)browseResult.Variables.Count);
                    foreach (string[] variable in browseResult.Variables)
                    {
                        s_out.Write(variable[1]); // name
                        s_out.Write(variable[2]); // type
                        s_out.Write(uint.Parse(variable[3])); // size
                        s_out.Write(uint.Parse(variable[4])); // type flags
                        s_out.Write(uint.Parse(variable[5])); // access
                    }
                    break;

                case ProxyCommandId.BrowseGetEnumTypeInfos:
                    s_out.Write((uint)browseResult.EnumTypes.Count);
                    foreach (string[] enumType in browseResult.EnumTypes)
                    {
                        uint size = uint.Parse(enumType[3]);
                        s_out.Write(enumType[1]); // name
                        s_out.Write(enumType[2]); // base type
                        s_out.Write(size);
                        s_out.Write((uint)(enumType.Length - 4));
                        for (int i = 4; i < enumType.Length; i++)
                        {
                            string[] nameValue = enumType[i].Split('=');
                            // the value as it lies in the PLC's memory: size bytes, read into 64 bits
                            ulong raw = (ulong)long.Parse(nameValue[1]);
                            s_out.Write(nameValue[0]);
                            s_out.Write(size < 8 ? raw & ((1UL << (int)(8 * size)) - 1) : raw);
                        }
                    }
                    break;
            }
        }

        private static ErrorCodes Answer(ErrorCodes result)
        {
            s_out.Write((uint)result);
            return result;
        }

        /// <summary>
        /// One entry a line, its fields split by white space; # starts a comment line
        /// </summary>
        private static Plc ReadSymbolFile(string file)
        {
            Plc plc = new Plc { Folder = Path.GetDirectoryName(file) };
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || fields[0].StartsWith("#"))
                {
                    continue;
                }
                switch (fields[0])
                {
                    case "application": plc.Applications.Add(fields); break;
                    case "variable": plc.Variables.Add(fields); break;
                    case "enum": plc.EnumTypes.Add(fields); break;
                }
            }
            return plc;
        }
    }
}

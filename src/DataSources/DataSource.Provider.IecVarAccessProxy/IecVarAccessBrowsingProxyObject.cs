using System;
using PELTELOR.ElreVia.IECVarAccessCommon;

namespace PELTELOR.ElreVia.DataSourcesProviderSymbolic.IecVarAccessBrowse
{
    /// <summary>
    /// An object (a browsing or a browse result) that lives in the proxy process
    /// </summary>
    internal class IecVarAccessBrowsingProxyObject
    {
        private readonly ulong _handle;
        private readonly int _processId;

        internal IecVarAccessBrowsingProxyObject(ulong handle, int processId)
        {
            _handle = handle;
            _processId = processId;
        }

        internal ulong Handle { get { return _handle; } }

        internal int ProcessId { get { return _processId; } }
    }

    public class IecVarAccessBrowsingException : Exception
    {
        public IecVarAccessBrowsingException(ErrorCodes errorCode, string operation)
            : base("IecVarAccessBrowsing " + operation + " failed: " + errorCode)
        {
        }

        protected IecVarAccessBrowsingException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The PLC refused the login, or asks for one
    /// </summary>
    public class IecVarAccessBrowsingLoginException : IecVarAccessBrowsingException
    {
        public IecVarAccessBrowsingLoginException(string operation)
            : base("IecVarAccessBrowsing " + operation + " failed: login failed or not authenticated")
        {
        }
    }
}

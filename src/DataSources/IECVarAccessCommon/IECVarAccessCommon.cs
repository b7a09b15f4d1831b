// Shared by the plug-in and the proxy program (IecVarAccessBrowsingProxy).
namespace PELTELOR.ElreVia.IECVarAccessCommon
{
    /// <summary>
    /// The first value of each answer of the proxy program
    /// </summary>
    public enum ErrorCodes : uint
    {
        OK = 0,
        LoginFailure,
        NotAuthenticated,
        InvalidHandle,
        NotConfigured,
        FileNotFound
    }

    /// <summary>
    /// The first value of each command to the proxy program
    /// </summary>
    public enum ProxyCommandId : uint
    {
        Exit = 0,
        BrowsingCreate,
        BrowsingDestroy,
        BrowsingConfigure,
        BrowsingSetLogFile,
        BrowsingConnect,
        BrowsingDisconnect,
        BrowsingUploadFile,
        BrowseStart,
        BrowseFinish,
        BrowseGetApplications,
        BrowseGetVariableInfos,
        BrowseGetEnumTypeInfos
    }
}

namespace SelmeVex.TeleService.RequesterClient.Core.Service
{
    /// <summary>
    /// Platform independent service to obtain app info e.g. current app version.
    /// </summary>
    public interface IAppInfo
    {
        /// <summary>
        /// Platform version string, distinct from SemanticAppVersion.
        /// </summary>
        string AppVersion { get; }

        /// <summary>
        /// The version in semantic form, suited to comparing against the server's minimum app
        /// version.
        /// </summary>
        string SemanticAppVersion { get; }

        string AppName { get; }
    }
}

namespace App.Interop;

internal static class AppInfo
{
    /// <summary>
    /// The app's version, sent as User-Agent and X-App-Version and compared with the server's
    /// latest version.
    /// </summary>
    public const string VersionString = "1.0.0";
}

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VallaVex.Tests;

/// <summary>
/// Runs the app in the host stand-in with typed commands, as a user would, against the portal
/// stand-in that both portal address settings point at.
/// </summary>
static class Host
{
    public static readonly WebApplication Portal;

    static Host()
    {
        Portal = global::Portal.PortalServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        Portal.Start();
        Environment.SetEnvironmentVariable("VALLAVEX_PORTAL_URL", Portal.Urls.First());
        Environment.SetEnvironmentVariable("VALLAVEX_API_URL", Portal.Urls.First());
    }

    /// <summary>All that the host showed; a first page opens on an empty SecureStorage.</summary>
    public static string Run(string commands, Func<Page>? firstPage = null)
    {
        var output = new StringWriter();
        WindowsHost.Program.Run(new StringReader(commands), output, firstPage == null ? null : () =>
        {
            SecureStorage.Default.RemoveAll();
            return firstPage();
        });
        return output.ToString();
    }

    /// <summary>The last page the host showed.</summary>
    public static string LastScreen(string output) => output[output.LastIndexOf("=== ")..];
}

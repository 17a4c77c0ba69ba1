/*
 * Checks the update banner against the version the portal reports, and which download address a
 * tap on the banner opens.
 */
namespace VallaVex.Tests;

public class UpdateBannerTests
{
    static string RunWithPortalVersion(string? latest, string? windowsUrl)
    {
        // The portal reads these settings on each /api/version request, so setting them here
        // changes the next answer.
        Host.Portal.Configuration["LatestVersion"] = latest;
        Host.Portal.Configuration["WindowsUrl"] = windowsUrl;
        Host.Portal.Configuration["DownloadUrl"] = "https://downloads.example/vallavex.zip";
        // The tap finds the banner by its label text. When there is no banner, the host prints
        // "cannot tap …" and nothing opens.
        return Host.Run("wait 1\ntap Update available: v2.0.0\n", () => new MainPage());
    }

    [Fact]
    public void ANewerVersionShowsTheBannerWhoseTapOpensTheWindowsDownloadElseTheOther()
    {
        var output = RunWithPortalVersion("2.0.0", "https://downloads.example/vallavex.msix");
        Assert.Contains("UpdateBannerText: Update available: v2.0.0", output);
        Assert.Contains("Launcher opens https://downloads.example/vallavex.msix", output);

        // With no WindowsUrl, the tap should open DownloadUrl.
        output = RunWithPortalVersion("2.0.0", null);
        Assert.Contains("Launcher opens https://downloads.example/vallavex.zip", output);
    }

    [Fact]
    public void NoNewerVersionShowsNoBanner()
    {
        // "1.0.0" equals AppInfo.VersionString, so no banner should appear.
        var output = RunWithPortalVersion("1.0.0", "https://downloads.example/vallavex.msix");

        Assert.DoesNotContain("UpdateBannerText", output);
        Assert.DoesNotContain("Launcher opens", output);
    }
}

/*
 * Checks start-up without a first page: the app opens on LicensePage, and a failed activation
 * shows its error and re-enables the button.
 */
namespace VallaVex.Tests;

public class StartAndLicenceTests
{
    [Fact]
    public void StartOpensTheLicenceGateWhenNoLicenceIsStored()
    {
        // With no first page, the host runs App.CreateWindow and SecureStorage is not cleared.
        var output = Host.Run("wait 1\n");

        Assert.StartsWith("=== LicensePage ===", output);
        Assert.StartsWith("=== LicensePage ===", Host.LastScreen(output));
    }

    [Fact]
    public void ActivationAsksForAKeyThenShowsTheFailureAndReenablesTheButton()
    {
        // "wait 3" lets the activation request finish before the last screen is checked.
        var output = Host.Run("click ACTIVATE\ntype LicenseEntry abcd-1234\nclick ACTIVATE\nwait 3\n");

        Assert.Contains("ErrorLabel: Please enter your license key.", output);
        Assert.Contains("<ActivateBtn: ACTIVATING...> (disabled)", output);
        var last = Host.LastScreen(output);
        Assert.StartsWith("=== LicensePage ===", last);
        Assert.Contains("ErrorLabel: Exception: HttpRequestException", last);
        // The trailing "\n" makes sure the button is no longer marked " (disabled)".
        Assert.Contains("<ActivateBtn: ACTIVATE>\n", last);
    }
}

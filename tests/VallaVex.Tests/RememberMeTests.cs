/*
 * Checks Remember Me: stored credentials and refresh tokens sign the user in silently again, a
 * refused token asks for a new login, and a login without Remember Me clears the stored user.
 */
using Microsoft.Maui.Storage;

namespace VallaVex.Tests;

public class RememberMeTests
{
    [Fact]
    public void ARememberedUserIsSignedInSilentlyEachTimeTheLoginPageAppearsAgain()
    {
        // Each "back" from the portal returns to MainPage, which signs in again on its own. "wait
        // 6" lets each sign-in greet the user and open the portal.
        var output = Host.Run("check RememberMe\ntype UsernameEntry alice\ntype PasswordEntry w0nder&land\nclick LOG IN\nwait 6\n"
            + "back\nwait 6\nback\nwait 6\n", () => new MainPage());

        // The second silent sign-in takes the refresh token that the first one rotated.
        Assert.Equal(3, output.Split("WelcomeLabel: Welcome, Alice Liddell!").Length - 1);
        Assert.StartsWith("=== PortalPage ===", Host.LastScreen(output));
        Assert.DoesNotContain("Session expired", output);
        // The host's SecureStorage stays in memory after Run returns, so its values can be read
        // here.
        Assert.Equal("alice", SecureStorage.Default.GetAsync("cred_user").Result);
        Assert.Equal("alice@filex.example", SecureStorage.Default.GetAsync("cred_filex").Result);
    }

    [Fact]
    public void ARefusedRefreshTokenAsksToLogInAgainAndALoginWithoutRememberMeForgetsTheUser()
    {
        // The first page starts with bob's credentials and a refresh token the portal never
        // issued. "check" then clears Remember Me, which the refused sign-in left ticked, before
        // logging in with the filled-in fields.
        var output = Host.Run("wait 1\ncheck RememberMe\nclick LOG IN\nwait 6\n", () =>
        {
            SecureStorage.Default.SetAsync("cred_user", "bob").Wait();
            SecureStorage.Default.SetAsync("cred_pass", "builder").Wait();
            SecureStorage.Default.SetAsync("cred_token", "not-issued").Wait();
            return new MainPage();
        });

        // Index 0 is the text before the first header, and 1 is the first screen. Index 2 is the
        // screen after "wait 1", once the refresh has been refused.
        var refused = output.Split("=== MainPage ===")[2];
        Assert.Contains("[UsernameEntry: bob]", refused);
        Assert.Contains("[x] RememberMe", refused);
        Assert.Contains("ErrorLabel: Session expired. Please log in again.", refused);
        Assert.Contains("WelcomeLabel: Welcome, Bob Stone!", output);
        Assert.Null(SecureStorage.Default.GetAsync("cred_user").Result);
    }
}

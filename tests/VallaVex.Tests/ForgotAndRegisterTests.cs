/*
 * Drives the forgot-password and register pages from MainPage with typed commands against the
 * local portal server, and checks the messages each page shows.
 */
namespace VallaVex.Tests;

public class ForgotAndRegisterTests
{
    [Fact]
    public void ForgotPasswordAsksForAnEmailThenShowsTheServersMessageAndGoesBack()
    {
        // The first SEND RESET LINK, with no email typed, should give the prompt. "wait 1" gives
        // the second click's request time to answer before the test goes back.
        var output = Host.Run("tap FORGOT PASSWORD\nclick SEND RESET LINK\ntype EmailEntry alice@example.com\n"
            + "click SEND RESET LINK\nwait 1\nclick ← BACK TO LOGIN\n", () => new MainPage());

        Assert.Contains("MsgLabel: Enter your email address.", output);
        Assert.Contains("MsgLabel: If the email exists, a reset link was sent.", output);
        Assert.StartsWith("=== MainPage ===", Host.LastScreen(output));
    }

    [Fact]
    public void RegisterAsksForEveryFieldRefusesATakenNameAndTheNewUserLogsIn()
    {
        // The second REGISTER resends the same fields. The portal keeps carol in its in-memory
        // users for the life of the test process, so it answers 409. The new account is then used
        // to log in.
        var output = Host.Run("tap REGISTER\nclick REGISTER\ntype FullNameEntry Carol Vance\ntype UsernameEntry carol\n"
            + "type EmailEntry carol@example.com\ntype PasswordEntry c4rol\nclick REGISTER\nwait 1\nclick REGISTER\nwait 1\n"
            + "click ← BACK TO LOGIN\ntype UsernameEntry carol\ntype PasswordEntry c4rol\nclick LOG IN\nwait 6\n", () => new MainPage());

        Assert.Contains("MsgLabel: Please fill in all fields.", output);
        Assert.Contains("MsgLabel: Account created. You can log in now.", output);
        Assert.Contains("MsgLabel: Username already taken.", output);
        Assert.Contains("WelcomeLabel: Welcome, Carol Vance!", output);
        Assert.StartsWith("=== PortalPage ===", Host.LastScreen(output));
    }
}

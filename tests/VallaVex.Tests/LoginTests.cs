/*
 * Checks login from MainPage: a successful sign-in leads to the portal page with its self-posting
 * form, and refused logins show their reasons until the form locks.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace VallaVex.Tests;

public class LoginTests
{
    [Fact]
    public void LoginGreetsTheUserThenOpensThePortalSignedInAndTheSplashLeavesTheStack()
    {
        // The "&" in the password tests that PortalPage HTML-encodes the form values. "back" from
        // the portal should land on MainPage.
        var output = Host.Run("type UsernameEntry alice\ntype PasswordEntry w0nder&land\nclick LOG IN\nwait 6\nback\n", () => new MainPage());

        Assert.Contains("WelcomeLabel: Welcome, Alice Liddell!", output);
        // Back from the portal skips the splash.
        Assert.StartsWith("=== MainPage ===", Host.LastScreen(output));
        var portal = output[output.LastIndexOf("=== PortalPage ===")..];
        // The WebView's form, posted as its onload does, signs the user in to the web portal.
        var action = Regex.Match(portal, "action=\"([^\"]+)\"").Groups[1].Value;
        // Reads the hidden inputs from the WebView's HTML. HtmlDecode undoes PortalPage's
        // encoding, so "w0nder&land" is posted as typed.
        var fields = Regex.Matches(portal, "name=\"(\\w+)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // Posts the form the way its onload submit would, to the action address taken from the
        // HTML.
        var page = new HttpClient().PostAsync(action, new FormUrlEncodedContent(fields)).Result;
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("Signed in as Alice Liddell", page.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void RefusedLoginsShowTheReasonAndTheThirdLocksTheForm()
    {
        // The first LOG IN, with empty fields, gives the prompt. Three wrong passwords follow, and
        // the fourth click comes during the lock that the third failure starts.
        var output = Host.Run("click LOG IN\ntype UsernameEntry alice\ntype PasswordEntry wrong\n"
            + "click LOG IN\nwait 1\nclick LOG IN\nwait 1\nclick LOG IN\nwait 1\nclick LOG IN\n", () => new MainPage());

        Assert.Contains("ErrorLabel: Please enter username and password.", output);
        // The trailing "\n" makes the match stop at the end of the message, so only a failure
        // without the lock suffix matches.
        Assert.Contains("ErrorLabel: Invalid username or password.\n", output);
        Assert.Contains("ErrorLabel: Invalid username or password.  (locked 5s)", output);
        Assert.Contains("ErrorLabel: Too many failed attempts. Please wait 5s.", Host.LastScreen(output));
    }
}

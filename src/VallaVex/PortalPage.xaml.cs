using System.Net;

namespace VallaVex;

public partial class PortalPage : ContentPage
{
    private static readonly string API_BASE = Environment.GetEnvironmentVariable("VALLAVEX_PORTAL_URL") ?? "https://portal.selnolia.example";

    public PortalPage(string username, string password)
    {
        InitializeComponent();
        // The DinoCal web portal, signed in by a form that posts the user's name and password to its
        // /login and submits itself on load.
        PortalView.Source = new HtmlWebViewSource
        {
            Html = $"""
                <html><body onload="document.forms[0].submit()">
                <form method="post" action="{API_BASE}/login">
                <input type="hidden" name="username" value="{WebUtility.HtmlEncode(username)}">
                <input type="hidden" name="password" value="{WebUtility.HtmlEncode(password)}">
                </form>
                </body></html>
                """
        };
    }
}

/*
 * Sends a password-reset request: the trimmed email is posted as JSON to the forgot-password
 * endpoint through HttpGateway, and the reply's message or detail field is shown in MsgLabel,
 * green on success and red on failure.
 */
using System.Text;
using System.Text.Json;
using App.Interop;

namespace VallaVex;

public partial class ForgotPage : ContentPage
{
    /// <summary>
    /// Read once per type; when the environment variable is unset, the fallback base URL is used.
    /// </summary>
    private static readonly string API_BASE = Environment.GetEnvironmentVariable("VALLAVEX_API_URL") ?? "https://portal.example";

    public ForgotPage()
    {
        InitializeComponent();
    }

    private async void OnSendClicked(object sender, EventArgs e)
    {
        var email = EmailEntry.Text?.Trim() ?? "";
        // Whitespace-only input trims to empty, so it is rejected here without sending any
        // request.
        if (string.IsNullOrEmpty(email)) { MsgLabel.TextColor = Color.FromArgb("#d12b2b"); MsgLabel.Text = "Enter your email address."; return; }

        SendBtn.IsEnabled = false; SendBtn.Text = "SENDING...";
        try
        {
            var body = JsonSerializer.Serialize(new { email });
            var res = await HttpGateway.PostJsonAsync(API_BASE + "/api/auth/forgot-password", body, null);
            // The body is parsed before the status check, so a non-JSON reply throws and is
            // reported by the catch block.
            var data = JsonSerializer.Deserialize<JsonElement>(await res.Content.ReadAsStringAsync());
            if (res.IsSuccessStatusCode)
            {
                MsgLabel.TextColor = Color.FromArgb("#1f8f3c");
                MsgLabel.Text = data.TryGetProperty("message", out var m) ? m.GetString() : "If email exists, a reset link was sent.";
            }
            else { MsgLabel.TextColor = Color.FromArgb("#d12b2b"); MsgLabel.Text = data.TryGetProperty("detail", out var d) ? d.GetString() : "Request failed."; }
        }
        catch (Exception ex) { MsgLabel.TextColor = Color.FromArgb("#d12b2b"); MsgLabel.Text = "Error: " + ex.Message; }
        finally { SendBtn.IsEnabled = true; SendBtn.Text = "SEND RESET LINK"; }
    }

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();
}

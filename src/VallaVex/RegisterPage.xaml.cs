/*
 * Registers a new portal account. The page checks that all four fields are filled, posts them as
 * JSON to the portal's /api/auth/register through HttpGateway, and shows the answer in MsgLabel:
 * green for success, red for an error.
 */
using System.Text.Json;
using App.Interop;

namespace VallaVex;

public partial class RegisterPage : ContentPage
{
    /// <summary>
    /// Read once, when the type is first used, so the environment variable has to be set before
    /// this page is created.
    /// </summary>
    private static readonly string API_BASE = Environment.GetEnvironmentVariable("VALLAVEX_PORTAL_URL") ?? "https://portal.selnolia.example";

    public RegisterPage()
    {
        InitializeComponent();
    }

    private async void OnRegisterClicked(object sender, EventArgs e)
    {
        // Name, username and email are trimmed, so a value of only spaces becomes "" and is
        // refused below. The password is kept exactly as typed.
        var fullName = FullNameEntry.Text?.Trim() ?? "";
        var username = UsernameEntry.Text?.Trim() ?? "";
        var email = EmailEntry.Text?.Trim() ?? "";
        var password = PasswordEntry.Text ?? "";
        if (fullName == "" || username == "" || email == "" || password == "") { ShowMessage("Please fill in all fields.", false); return; }

        // Disabled while the request runs, as on ForgotPage; the finally block re-enables it.
        RegisterBtn.IsEnabled = false; RegisterBtn.Text = "REGISTERING...";
        try
        {
            // The anonymous type's property names become the JSON keys as written, so the server
            // gets username, email, password and full_name.
            var body = JsonSerializer.Serialize(new { username, email, password, full_name = fullName });
            var res = await HttpGateway.PostJsonAsync(API_BASE + "/api/auth/register", body, null);
            // The body is parsed as JSON before the status is checked. A body that is not JSON
            // throws and is shown by the catch as "Error: …".
            var data = JsonSerializer.Deserialize<JsonElement>(await res.Content.ReadAsStringAsync());
            if (res.IsSuccessStatusCode)
                ShowMessage(data.TryGetProperty("message", out var m) ? m.GetString() : "Account created. You can log in now.", true);
            else
                ShowMessage(data.TryGetProperty("detail", out var d) ? d.GetString() : "Registration failed.", false);
        }
        catch (Exception ex) { ShowMessage("Error: " + ex.Message, false); }
        finally { RegisterBtn.IsEnabled = true; RegisterBtn.Text = "REGISTER"; }
    }

    /// <summary>
    /// text may be null, because GetString on a JSON null returns null.
    /// </summary>
    private void ShowMessage(string? text, bool success)
    {
        MsgLabel.TextColor = Color.FromArgb(success ? "#1f8f3c" : "#d12b2b");
        MsgLabel.Text = text;
    }

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();
}

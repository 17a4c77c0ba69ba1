/*
 * Drives a login screen: when the page appears it restores remembered credentials and tries a
 * silent token refresh; otherwise it posts the typed credentials, with an HMAC signature, to the
 * portal's login endpoint. A successful login pushes a SplashPage carrying the username, password,
 * display name and filex email, while failures count toward an escalating lockout. Credentials
 * live in SecureStorage under four keys that three static helpers write, read and clear. Each
 * appearance also starts a background update check that can reveal a banner whose tap opens the
 * reported URL.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VallaVex;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Read once when the type initializes; VALLAVEX_PORTAL_URL overrides the default base used for
    /// both the refresh and login endpoints.
    /// </summary>
    private static readonly string API_BASE = Environment.GetEnvironmentVariable("VALLAVEX_PORTAL_URL") ?? "https://portal.selnolia.example";

    /// <summary>
    /// Because of Conditional, calls and their interpolated arguments are dropped in builds without
    /// DEBUG; in debug builds messages are appended to crash.log in app data, and write failures
    /// are ignored.
    /// </summary>
    [Conditional("DEBUG")]
    static void Log(string msg)
    {
        try { File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, "crash.log"), msg); }
        catch { }
    }

    public MainPage()
    {
        // An exception from InitializeComponent is logged rather than rethrown, so the page is
        // still constructed.
        try
        {
            InitializeComponent();
            Log($"[{DateTime.UtcNow:O}] MainPage ctor OK\n");
        }
        catch (Exception ex)
        {
            Log($"[{DateTime.UtcNow:O}] MainPage ctor CRASH: {ex}\n");
        }
    }
    /// <summary>
    /// Counts failed attempts since the last success; only a successful login resets it, and
    /// ApplyRateLimit reads it.
    /// </summary>
    private int _loginAttempts = 0;
    private bool _showPassword = false;
    /// <summary>
    /// Set from the entries or by auto-login before OpenPortal, which forwards these two fields to
    /// SplashPage.
    /// </summary>
    private string _username = "";
    private string _password = "";
    /// <summary>
    /// MinValue means not locked; OnLoginClicked refuses to log in until DateTime.Now passes this
    /// value.
    /// </summary>
    private DateTime _lockedUntil = DateTime.MinValue;

    // ── Secure credential storage ───────────────────────────────────────────
    static async Task SaveCredsAsync(string user, string password, string? refreshToken, string? filexEmail = null)
    {
        try
        {
            await SecureStorage.SetAsync("cred_user", user);
            await SecureStorage.SetAsync("cred_pass", password);
            // A null token removes any stored one, so the next OnAppearing skips auto-login; a
            // null filex email leaves the stored value untouched.
            if (refreshToken != null)
                await SecureStorage.SetAsync("cred_token", refreshToken);
            else
                SecureStorage.Remove("cred_token");
            if (filexEmail != null)
                await SecureStorage.SetAsync("cred_filex", filexEmail);
        }
        catch { }
    }

    /// <summary>
    /// Missing keys become empty strings except the token, which stays null so callers can tell
    /// that none was saved; any storage failure yields all-empty values.
    /// </summary>
    static async Task<(string user, string pass, string? token, string filexEmail)> LoadCredsAsync()
    {
        try
        {
            var user    = await SecureStorage.GetAsync("cred_user") ?? "";
            var pass    = await SecureStorage.GetAsync("cred_pass") ?? "";
            var token   = await SecureStorage.GetAsync("cred_token");
            var filex   = await SecureStorage.GetAsync("cred_filex") ?? "";
            return (user, pass, token, filex);
        }
        catch { return ("", "", null, ""); }
    }

    static void DeleteCreds()
    {
        try
        {
            SecureStorage.Remove("cred_user");
            SecureStorage.Remove("cred_pass");
            SecureStorage.Remove("cred_token");
            SecureStorage.Remove("cred_filex");
        }
        catch { }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        CapsLockFrame.IsVisible = IsCapsLockOn();
        // Runs off the UI thread. CheckForUpdateAsync marshals its UI updates back through the
        // page's Dispatcher.
        _ = Task.Run(CheckForUpdateAsync);

        // Try to load saved credentials
        var (savedUser, savedPass, savedToken, savedFilex) = await LoadCredsAsync();
        // Ticking RememberMe here also makes a successful auto-login re-save credentials, because
        // TryAutoLoginWithTokenAsync checks that box.
        if (!string.IsNullOrEmpty(savedUser))
        {
            UsernameEntry.Text = savedUser;
            PasswordEntry.Text = savedPass;
            RememberMe.IsChecked = true;
        }
        // Auto-login needs both a stored token and a stored username.
        if (!string.IsNullOrEmpty(savedToken) && !string.IsNullOrEmpty(savedUser))
        {
            await TryAutoLoginWithTokenAsync(savedUser, savedPass, savedToken, savedFilex);
        }
    }

    // ── Update check ─────────────────────────────────────────────────────────
    static readonly string APP_VERSION = global::App.Interop.AppInfo.VersionString;

    async Task CheckForUpdateAsync()
    {
        var (hasUpdate, versionStr, urlStr) = await global::App.Interop.VersionChecker.CheckForUpdateAsync(APP_VERSION);
        if (!hasUpdate) return;
        // This runs on a thread-pool thread via Task.Run, so the control updates are dispatched to
        // the UI thread.
        Dispatcher.Dispatch(() =>
        {
            UpdateBannerText.Text = $"Update available: v{versionStr}";
            UpdateBannerUrl       = urlStr;
            UpdateBanner.IsVisible = true;
        });
    }

    /// <summary>
    /// Write-only; only OnUpdateBannerTapped reads the stored URL, and it ignores taps while the
    /// URL is empty.
    /// </summary>
    string UpdateBannerUrl { set => _updateUrl = value; }
    private string _updateUrl = "";

    async void OnUpdateBannerTapped(object sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(_updateUrl))
            await Launcher.OpenAsync(new Uri(_updateUrl));
    }

    /// <summary>
    /// Posts the stored refresh token with no extra headers. On success, missing response fields
    /// fall back to the stored username, token and filex email. On 401 the token is dropped but the
    /// username and password are kept. Other statuses and any exception leave the form as it is for
    /// a manual login.
    /// </summary>
    async Task TryAutoLoginWithTokenAsync(string user, string password, string refreshToken, string filexEmail = "")
    {
        try
        {
            var bodyJson  = JsonSerializer.Serialize(new { refresh_token = refreshToken });

            var response = await global::App.Interop.HttpGateway.PostJsonAsync($"{API_BASE}/api/auth/refresh", bodyJson, null);

            if (response.IsSuccessStatusCode)
            {
                var responseJson   = await response.Content.ReadAsStringAsync();
                var doc            = JsonSerializer.Deserialize<JsonElement>(responseJson);

                // A full_name that is present but JSON null gives an empty name, while a missing
                // field falls back to the username.
                var name      = doc.TryGetProperty("full_name",   out var fn) ? fn.GetString() ?? "" : user;
                var newToken  = doc.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : refreshToken;
                var filex     = doc.TryGetProperty("filex_email", out var fe) ? fe.GetString() ?? filexEmail : filexEmail;

                _username = user;
                _password = password;

                if (RememberMe.IsChecked)
                    await SaveCredsAsync(user, password, newToken, filex);

                await OpenPortal(name, filex);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Token expired — clear saved token but keep username
                await SaveCredsAsync(user, password, null);
                ErrorLabel.Text = "Session expired. Please log in again.";
            }
        }
        catch { }
    }

    /// <summary>
    /// Signs "timestamp:payload" with HMAC-SHA256, keyed by the UTF-8 bytes of the provider's
    /// string as it is, and returns "timestamp:hex" in lowercase hex; the timestamp is Unix seconds
    /// with no colon, so callers can split on the first colon.
    /// </summary>
    static async Task<string> MakeSignatureAsync(string payload)
    {
        var keyB64    = await global::App.Interop.SigningKeyProvider.GetKeyAsync();
        var ts        = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var message   = ts + ":" + payload;
        var messageBytes = Encoding.UTF8.GetBytes(message);
        var keyBytes     = Encoding.UTF8.GetBytes(keyB64);
        using var hmac   = new HMACSHA256(keyBytes);
        var hash         = hmac.ComputeHash(messageBytes);
        return ts + ":" + Convert.ToHexString(hash).ToLower();
    }

    void OnTogglePassword(object sender, EventArgs e)
    {
        _showPassword = !_showPassword;
        PasswordEntry.IsPassword = !_showPassword;
        // Uses the highlight colour while the password is shown as clear text.
        EyeBtn.TextColor = _showPassword
            ? Color.FromArgb("#d12b2b")
            : Color.FromArgb("#aaaaaa");
    }

    // ── Caps-lock detection (Windows only) ───────────────

    static bool IsCapsLockOn()
    {
        try
        {
            var state = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.CapitalLock);
            return state.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Locked);
        }
        catch { return false; }
    }

    /// <summary>
    /// Checked again on each keystroke because the key state can change after the page appeared.
    /// </summary>
    void OnPasswordTextChanged(object sender, TextChangedEventArgs e)
    {
        CapsLockFrame.IsVisible = IsCapsLockOn();
    }

    async void OnLoginClicked(object sender, EventArgs e)
    {
        if (DateTime.Now < _lockedUntil)
        {
            // Rounded up, so 4.2 seconds remaining is shown as 5s rather than 4s.
            var wait = Math.Ceiling((_lockedUntil - DateTime.Now).TotalSeconds);
            ErrorLabel.Text = $"Too many failed attempts. Please wait {wait}s.";
            return;
        }

        // The username is trimmed, but the password is kept exactly as typed.
        _username = UsernameEntry.Text?.Trim()  ?? "";
        _password = PasswordEntry.Text          ?? "";

        if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password))
        {
            ErrorLabel.Text = "Please enter username and password.";
            return;
        }

        // Disabled during the request to block overlapping submissions; the finally block restores
        // it on every path.
        LoginBtn.IsEnabled  = false;
        LoginBtn.Text       = "AUTHENTICATING...";
        ErrorLabel.Text     = "";

        try
        {
            // ── Login API call ────────────────────
            var bodyJson  = JsonSerializer.Serialize(new { username = _username, password = _password });
            var signature = await MakeSignatureAsync(bodyJson);
            // The same timestamp that was signed, also sent separately in X-Timestamp.
            var ts        = signature[..signature.IndexOf(':')];

            var headers = new Dictionary<string, string>
            {
                ["X-App-Signature"] = signature,
                ["X-App-Version"]   = APP_VERSION,
                ["X-Platform"]      = DevicePlatformName(),
                ["X-Timestamp"]     = ts,
            };
            var response = await global::App.Interop.HttpGateway.PostJsonAsync($"{API_BASE}/api/auth/login", bodyJson, headers);

            var responseJson = await response.Content.ReadAsStringAsync();
            // A body that is not JSON, or not a JSON object, throws here or at TryGetProperty,
            // lands in the catch, and counts as a failed attempt.
            var doc          = JsonSerializer.Deserialize<JsonElement>(responseJson);

            // Success needs both a 2xx status and a token or access_token field; the token value
            // itself is not kept.
            if (response.IsSuccessStatusCode && (doc.TryGetProperty("token", out _) || doc.TryGetProperty("access_token", out _)))
            {
                _loginAttempts = 0;

                var fullName     = doc.TryGetProperty("full_name",    out var fn)  ? fn.GetString()  ?? "" : _username;
                var refreshToken = doc.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null;
                var filexEmail   = doc.TryGetProperty("filex_email",   out var fe) ? fe.GetString() ?? "" : "";

                // Save or clear credentials based on Remember Me
                if (RememberMe.IsChecked)
                    await SaveCredsAsync(_username, _password, refreshToken, filexEmail);
                else
                    DeleteCreds();

                await OpenPortal(fullName, filexEmail);
            }
            else
            {
                // Shows the server's detail message when present; ApplyRateLimit may then append
                // the lock notice.
                ErrorLabel.Text = doc.TryGetProperty("detail", out var det)
                    ? det.GetString() ?? "Login failed."
                    : "Login failed.";
                _loginAttempts++;
                ApplyRateLimit();
            }
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = $"Connection error: {ex.Message}";
            _loginAttempts++;
            ApplyRateLimit();
        }
        finally
        {
            LoginBtn.IsEnabled = true;
            LoginBtn.Text      = "LOG IN";
        }
    }

    void ApplyRateLimit()
    {
        // The first two failures add no delay; the third locks for 5s, the fourth for 15s, and the
        // fifth and each later failure for 60s.
        var delay = _loginAttempts switch
        {
            >= 5 => TimeSpan.FromSeconds(60),
            >= 4 => TimeSpan.FromSeconds(15),
            >= 3 => TimeSpan.FromSeconds(5),
            _    => TimeSpan.Zero
        };
        if (delay > TimeSpan.Zero)
        {
            _lockedUntil    = DateTime.Now + delay;
            // Appends to the message the caller already set.
            ErrorLabel.Text += $"  (locked {(int)delay.TotalSeconds}s)";
        }
    }

    /// <summary>
    /// A constant value sent as X-Platform.
    /// </summary>
    static string DevicePlatformName()
    {
        return "Windows";
    }

    // ── Navigate to portal ────────────────────────────────

    async Task OpenPortal(string fullName = "", string filexEmail = "")
    {
        // Relies on the caller having already set _username and _password.
        await Navigation.PushAsync(new SplashPage(_username, _password, fullName, filexEmail));
    }

    async void OnRegisterTapped(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new RegisterPage());
    }

    async void OnForgotTapped(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new ForgotPage());
    }
}

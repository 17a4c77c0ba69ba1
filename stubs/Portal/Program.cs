// Stand-in for the portal servers that the app calls (https://portal.selnolia.example and
// https://portal.example), which can't be reached here: a small ASP.NET Core program for 127.0.0.1
// (--urls) doing their work for real: the signed login, issued and rotated refresh tokens, forgot
// password, register, the version check and the web portal's sign-in. Users come from users.json
// beside it; the version answer from the settings it is started with (LatestVersion, DownloadUrl,
// WindowsUrl).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Interop;

namespace Portal;

public static class PortalServer
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    const int SignatureMaxAgeSeconds = 300;

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = Json.PropertyNamingPolicy);
        var app = builder.Build();
        var usersFile = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json"));
        var users = new ConcurrentDictionary<string, User>(
            JsonSerializer.Deserialize<User[]>(usersFile, Json)!.ToDictionary(user => user.Username!));
        var refreshTokens = new ConcurrentDictionary<string, User>();

        string IssueRefreshToken(User user)
        {
            var token = NewToken();
            refreshTokens[token] = user;
            return token;
        }

        app.MapPost("/api/auth/login", async (HttpRequest request) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            if (!SignatureHolds(request.Headers["X-App-Signature"], request.Headers["X-Timestamp"], body))
                return Detail(403, "Invalid request signature.");
            var login = JsonSerializer.Deserialize<User>(body, Json)!;
            if (!users.TryGetValue(login.Username ?? "", out var user) || user.Password != login.Password)
                return Detail(401, "Invalid username or password.");
            return Results.Json(new
            {
                token = NewToken(),
                refresh_token = IssueRefreshToken(user),
                full_name = user.FullName,
                filex_email = user.FilexEmail,
            });
        });

        app.MapPost("/api/auth/refresh", (RefreshRequest request) =>
            refreshTokens.TryRemove(request.RefreshToken ?? "", out var user)
                ? Results.Json(new { full_name = user.FullName, refresh_token = IssueRefreshToken(user), filex_email = user.FilexEmail })
                : Detail(401, "Invalid or expired refresh token."));

        // The same words whether the email is known or not.
        app.MapPost("/api/auth/forgot-password", () =>
            Results.Json(new { message = "If the email exists, a reset link was sent." }));

        app.MapPost("/api/auth/register", (User user) =>
        {
            if (string.IsNullOrWhiteSpace(user.Username) || string.IsNullOrWhiteSpace(user.Email)
                || string.IsNullOrEmpty(user.Password) || string.IsNullOrWhiteSpace(user.FullName))
                return Detail(400, "username, email, password and full_name are required.");
            if (!users.TryAdd(user.Username, user with { FilexEmail = "" }))
                return Detail(409, "Username already taken.");
            return Results.Json(new { message = "Account created. You can log in now." });
        });

        // Read on each request, so that a test may change the settings it was started with.
        app.MapGet("/api/version", () => Results.Json(new
        {
            latest_version = app.Configuration["LatestVersion"],
            download_url = app.Configuration["DownloadUrl"],
            windows_url = app.Configuration["WindowsUrl"],
        }));

        // The web portal's sign-in, as the app's WebView posts it.
        app.MapPost("/login", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!users.TryGetValue(form["username"].ToString(), out var user) || user.Password != form["password"])
                return Results.Text("<html><body>Invalid username or password.</body></html>", "text/html", statusCode: 401);
            return Results.Text($"<html><body><h1>DinoCal Web</h1><p>Signed in as {WebUtility.HtmlEncode(user.FullName)}</p></body></html>", "text/html");
        });

        return app;
    }

    /// <summary>
    /// X-App-Signature is "&lt;ts&gt;:&lt;lowercase hex HMAC-SHA256 of "&lt;ts&gt;:&lt;body&gt;"&gt;",
    /// keyed with the signing key's UTF-8 bytes; X-Timestamp must be that ts, and recent.
    /// </summary>
    static bool SignatureHolds(string? signature, string? timestamp, string body)
    {
        var parts = (signature ?? "").Split(':', 2);
        if (parts.Length != 2 || parts[0] != timestamp || !long.TryParse(timestamp, out var seconds)
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > SignatureMaxAgeSeconds)
            return false;
        var key = Encoding.UTF8.GetBytes(SigningKeyProvider.GetKeyAsync().Result);
        var hash = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(timestamp + ":" + body));
        return parts[1] == Convert.ToHexStringLower(hash);
    }

    static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    internal record User(string? Username, string? Password, string? FullName, string? Email, string? FilexEmail);

    internal record RefreshRequest(string? RefreshToken);
}

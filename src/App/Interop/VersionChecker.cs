/*
 * Asks a remote version endpoint whether a release newer than the given one exists, sending a
 * fixed platform header. Any non-success status or exception yields no update, the current version
 * and an empty link.
 */
using System.Text.Json;

namespace App.Interop;

internal static class VersionChecker
{
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("VALLAVEX_API_URL") ?? "https://portal.example";

    public static async Task<(bool HasUpdate, string Latest, string DownloadUrl)> CheckForUpdateAsync(string current)
    {
        try
        {
            var resp = await HttpGateway.GetAsync($"{BaseUrl}/api/version",
                new Dictionary<string, string> { ["X-Platform"] = Platform() });
            if (!resp.IsSuccessStatusCode) return (false, current, "");

            var json = await resp.Content.ReadAsStringAsync();
            var doc = JsonSerializer.Deserialize<JsonElement>(json);

            var latest = doc.TryGetProperty("latest_version", out var lv)
                ? lv.GetString() ?? current : current;

            var dlUrl  = doc.TryGetProperty("download_url", out var du)
                ? du.GetString() ?? "" : "";

            // Prefers the platform-specific link, falling back to the generic download link when
            // that key is absent or null.
            var winUrl = doc.TryGetProperty("windows_url", out var wu)
                ? wu.GetString() ?? dlUrl : dlUrl;

            return (IsNewer(latest, current), latest, winUrl);
        }
        catch { return (false, current, ""); }
    }

    private static string Platform() => "Windows";

    private static bool IsNewer(string latest, string current)
    {
        // Compares numerically, so "1.10" beats "1.9"; if either string fails to parse, such as
        // "v2", the result is no update.
        if (Version.TryParse(latest, out var l) && Version.TryParse(current, out var c))
            return l > c;
        return false;
    }
}

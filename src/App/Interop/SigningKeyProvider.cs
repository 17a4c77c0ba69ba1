namespace App.Interop;

internal static class SigningKeyProvider
{
    // Embedded key for the login request signature (HMAC-SHA256 over its UTF-8 bytes); the portal
    // checks with the same key.
    private const string SigningKey = "ubSYT/mj/Ni+pr/wNXAqUjKI7PGkC0l/CW54Hg3LAFU=";

    public static Task<string> GetKeyAsync() => Task.FromResult(SigningKey);
}

using System.Security.Cryptography;
using System.Text;

namespace ZalviLia.Auth;

/// <summary>
/// The challenge for a test-server handoff — the same shape as the browser route's authorization code, drawn fresh
/// for each attempt — and the matching secret: the test server proves it is the account that opened the route by
/// presenting the verifier, never by repeating the Home access token.
/// </summary>
public sealed class TestServerPassSecret
{
    TestServerPassSecret(string verifier)
    {
        Verifier = verifier;
        Challenge = ChallengeFor(verifier);
    }

    public string Verifier { get; }

    public string Challenge { get; }

    public static TestServerPassSecret Create()
    {
        // 32 random bytes encode to a 43-character verifier once padding is trimmed.
        var bytes = RandomNumberGenerator.GetBytes(32);
        // The raw bytes are cleared once encoded; only the string form is kept.
        try { return new(Base64Url(bytes)); }
        finally { Array.Clear(bytes, 0, bytes.Length); }
    }

    /// <summary>The challenge for a verifier — SHA-256, base64url without padding. Public so a redeemed pass can be checked.</summary>
    public static string ChallengeFor(string verifier)
        => Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier ?? throw new ArgumentNullException(nameof(verifier)))));

    /// <summary>
    /// Standard base64 with '+' and '/' swapped for '-' and '_' and '=' padding dropped, so the
    /// value is URL-safe.
    /// </summary>
    static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

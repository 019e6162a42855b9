using System.Security.Cryptography;
using System.Text;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// OAuth 2.0 PKCE: high-entropy verifier, S256 challenge, state. The launcher has
/// no confidential client secret, so PKCE S256 protects the code exchange.
/// Base64url (RFC 4648 §5) without padding.
/// </summary>
public static class Pkce
{
    /// <summary>Generate a verifier: 32 random bytes, base64url (43 chars).</summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>A random state token.</summary>
    public static string NewState() => Base64Url(RandomNumberGenerator.GetBytes(24));

    /// <summary>The S256 challenge: BASE64URL(SHA256(verifier ASCII)), no padding.</summary>
    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Turns standard Base64 into base64url: padding is dropped, '+' becomes '-' and '/' becomes
    /// '_'. 32 bytes give 43 characters, and 24 bytes give 32.
    /// </summary>
    public static string Base64Url(byte[] data) => Convert.ToBase64String(data)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

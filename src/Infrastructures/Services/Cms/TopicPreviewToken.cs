using System.Security.Cryptography;
using System.Text;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>
/// Tokens of the topic preview links (<c>?xem-truoc=</c>): the raw token goes to the editor once,
/// only its hash is stored with the link.
/// </summary>
public static class TopicPreviewToken
{
    /// <summary>How long an issued preview link stays valid.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

    /// <summary>32 random bytes as base64url without padding (safe in a query string).</summary>
    public static string NewToken()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>SHA-256 of the token, lowercase hex.</summary>
    public static string Hash(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? string.Empty))).ToLowerInvariant();
}

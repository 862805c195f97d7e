using System.Security.Cryptography;
using System.Text;
using Lada.Framework.Data.Domains.Cms;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>Hashing of page content and stamping of the hash on the page's UrlRecord.</summary>
public static class ContentFingerprint
{
    /// <summary>SHA-256 (hex) of the parts, each trimmed, with line ends made alike.</summary>
    public static string Hash(params string?[] parts)
    {
        var text = string.Join("\u001F", parts.Select(p => (p ?? string.Empty).Replace("\r\n", "\n").Trim()));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// Puts the hash on the record. True when the record had another hash: the content changed, so
    /// ContentChangedAt moves to now. A first hash is only filled in (false).
    /// </summary>
    public static bool Stamp(this UrlRecord record, string hash, DateTimeOffset now)
    {
        if (string.Equals(record.ContentHash, hash, StringComparison.Ordinal)) return false;
        var hadHash = !string.IsNullOrEmpty(record.ContentHash);
        record.ContentHash = hash;
        if (!hadHash) return false;
        record.ContentChangedAt = now;
        return true;
    }
}

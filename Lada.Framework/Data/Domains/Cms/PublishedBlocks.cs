using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// Reads and writes published block snapshots, and compares them by content: block type, title and
/// payload in page order (ids and sort numbers do not count).
/// </summary>
public static class PublishedBlocks
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    public static string Serialize(IEnumerable<PublishedBlock> blocks) =>
        JsonSerializer.Serialize(Ordered(blocks).ToList(), Options);

    /// <summary>Null for a missing or unreadable snapshot, so callers treat it as "not published".</summary>
    public static IReadOnlyList<PublishedBlock>? TryDeserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var blocks = JsonSerializer.Deserialize<List<PublishedBlock>>(json, Options);
            return blocks is null ? null : Ordered(blocks).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Hash of the content; equal content gives the same fingerprint.</summary>
    public static string Fingerprint(IEnumerable<PublishedBlock> blocks)
    {
        var text = new StringBuilder();
        foreach (var b in Ordered(blocks))
            text.Append((int)b.BlockType).Append('\u001f').Append(b.Title).Append('\u001f').Append(b.Payload).Append('\u001e');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
    }

    public static bool SameContent(IEnumerable<PublishedBlock> a, IEnumerable<PublishedBlock> b) =>
        string.Equals(Fingerprint(a), Fingerprint(b), StringComparison.Ordinal);

    private static IEnumerable<PublishedBlock> Ordered(IEnumerable<PublishedBlock> blocks) =>
        blocks.OrderBy(b => b.SortOrder).ThenBy(b => b.Id);
}

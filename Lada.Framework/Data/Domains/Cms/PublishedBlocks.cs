using System.Security.Cryptography;
using System.Text;
using Lada.Framework.Data.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// Reads and writes published block snapshots and compares them by content: a payload that is JSON
/// is compared as JSON (property order and spacing do not count), other payloads as text.
/// </summary>
public static class PublishedBlocks
{
    /// <summary>
    /// The snapshot as a JSON array in display order. JSON payloads are written as JSON values so
    /// the reader gets them without a second parse.
    /// </summary>
    public static string Serialize(IEnumerable<PublishedBlock> blocks)
    {
        var array = new JArray();
        foreach (var block in Ordered(blocks))
        {
            array.Add(new JObject
            {
                ["id"] = block.Id,
                ["blockType"] = (int)block.BlockType,
                ["title"] = block.Title,
                ["payload"] = ParsePayload(block.Payload) ?? new JValue(block.Payload ?? string.Empty),
                ["sortOrder"] = block.SortOrder,
            });
        }
        return array.ToString(Formatting.None);
    }

    /// <summary>
    /// The stored snapshot, or null when there is none or it cannot be read (callers treat an
    /// unreadable snapshot as different from any draft).
    /// </summary>
    public static IReadOnlyList<PublishedBlock>? TryDeserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (Parse(json) is not JArray array) return null;
            var result = new List<PublishedBlock>(array.Count);
            foreach (var token in array)
            {
                if (token is not JObject obj) return null;
                var payload = obj["payload"];
                result.Add(new PublishedBlock(
                    obj.Value<int?>("id") ?? 0,
                    (ProductBlockType)(obj.Value<int?>("blockType") ?? 0),
                    PublishedBlock.NormalizeTitle(obj.Value<string>("title")),
                    payload == null || payload.Type == JTokenType.Null ? string.Empty
                        : payload.Type == JTokenType.String ? (string)payload! : payload.ToString(Formatting.None),
                    obj.Value<int?>("sortOrder") ?? 0));
            }
            return result;
        }
        catch (Exception ex) when (ex is JsonException or InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Version of a block list by content (type, title, payload, in display order); block ids and
    /// the exact sort numbers do not count.
    /// </summary>
    public static string Fingerprint(IEnumerable<PublishedBlock> blocks)
    {
        var canonical = new StringBuilder();
        foreach (var block in Ordered(blocks))
        {
            canonical.Append((int)block.BlockType).Append('\u001f')
                .Append(PublishedBlock.NormalizeTitle(block.Title) ?? string.Empty).Append('\u001f')
                .Append(CanonicalPayload(block.Payload)).Append('\u001e');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString()))).ToLowerInvariant();
    }

    /// <summary>True when both lists show the same blocks in the same order.</summary>
    public static bool SameContent(IEnumerable<PublishedBlock> left, IEnumerable<PublishedBlock> right)
    {
        var a = Ordered(left).ToList();
        var b = Ordered(right).ToList();
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i].BlockType != b[i].BlockType
                || !string.Equals(PublishedBlock.NormalizeTitle(a[i].Title), PublishedBlock.NormalizeTitle(b[i].Title), StringComparison.Ordinal)
                || !string.Equals(CanonicalPayload(a[i].Payload), CanonicalPayload(b[i].Payload), StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    private static IEnumerable<PublishedBlock> Ordered(IEnumerable<PublishedBlock>? blocks)
        => (blocks ?? []).Where(b => b != null).OrderBy(b => b.SortOrder);

    private static string CanonicalPayload(string? payload)
    {
        var token = ParsePayload(payload);
        return token == null ? payload ?? string.Empty : Canonical(token).ToString(Formatting.None);
    }

    /// <summary>The payload as a JSON object or array; null for plain text.</summary>
    private static JToken? ParsePayload(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return null;
        var trimmed = payload.TrimStart();
        if (trimmed[0] != '{' && trimmed[0] != '[') return null;
        try
        {
            return Parse(payload);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Dates stay strings so a payload reads back as it was written.
    private static JToken Parse(string json)
    {
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return JToken.ReadFrom(reader);
    }

    private static JToken Canonical(JToken token) => token switch
    {
        JObject obj => new JObject(obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal)
            .Select(p => new JProperty(p.Name, Canonical(p.Value)))),
        JArray array => new JArray(array.Select(Canonical)),
        _ => token.DeepClone(),
    };
}

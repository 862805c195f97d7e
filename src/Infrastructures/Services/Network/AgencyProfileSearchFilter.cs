/*
 * Turns a smart-table request's predicate object into a typed admin-list filter. From reads each
 * key without regard to case through Token, then String, Int and Bool coerce the token's text.
 * Values that don't parse, ids not above zero and numbers outside the enum become null or false,
 * so a bad field drops out of the filter instead of throwing.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Filter danh sách quản trị: đọc qua JObject.GetValue(key, OrdinalIgnoreCase) + Newtonsoft.Json.Linq
/// — KHÔNG dùng SmartTableHelper. Pure C#.
/// </summary>
public sealed class AgencyProfileSearchFilter
{
    public string? Keyword { get; init; }
    public int? ProvinceId { get; init; }
    public AgencyPublishStatus? PublishStatus { get; init; }
    public AgencyType? AgencyType { get; init; }
    /// <summary>Vùng (null = toàn mạng).</summary>
    public int? RegionId { get; init; }

    /// <summary>Chỉ lấy hồ sơ thiếu điều kiện công bố.</summary>
    public bool MissingPublishCondition { get; init; }

    public static AgencyProfileSearchFilter From(SmartTableParam? param)
    {
        // A null param, Search or PredicateObject gives an empty filter with every field null or
        // false.
        JObject obj = param?.Search?.PredicateObject;
        if (obj is null)
            return new AgencyProfileSearchFilter();

        // Example: {"ProvinceId": "12", "provinceId2": 5} gives ProvinceId 12, because the string
        // token parses and key case is ignored.
        return new AgencyProfileSearchFilter
        {
            Keyword = String(obj, "globalSearch"),
            ProvinceId = Int(obj, "provinceId") is > 0 and var p ? p : null,
            PublishStatus = Int(obj, "publishStatus") is { } s && Enum.IsDefined(typeof(AgencyPublishStatus), s)
                ? (AgencyPublishStatus)s
                : null,
            AgencyType = Int(obj, "agencyType") is { } t && Enum.IsDefined(typeof(AgencyType), t)
                ? (AgencyType)t
                : null,
            RegionId = Int(obj, "regionId") is > 0 and var rg ? rg : null,
            MissingPublishCondition = Bool(obj, "missingPublishCondition"),
        };
    }

    private static JToken? Token(JObject o, string key)
    {
        var t = o.GetValue(key, StringComparison.OrdinalIgnoreCase);
        // An explicit JSON null is treated like a missing key.
        return t is null || t.Type == JTokenType.Null ? null : t;
    }

    /// <summary>
    /// Whitespace-only text becomes null, so an empty search box applies no keyword.
    /// </summary>
    private static string? String(JObject o, string key)
        => Token(o, key)?.ToString().Trim() is { Length: > 0 } s ? s : null;

    private static int? Int(JObject o, string key)
        => int.TryParse(Token(o, key)?.ToString(), out var v) ? v : null;

    /// <summary>
    /// Anything other than a parseable true, including a missing key or "yes", gives false.
    /// </summary>
    private static bool Bool(JObject o, string key)
        => bool.TryParse(Token(o, key)?.ToString(), out var v) && v;
}

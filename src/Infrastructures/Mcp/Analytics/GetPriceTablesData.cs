using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

// ====================================================
//  §17B.2 — Bảng giá ô tô + phụ tùng (tra-cứu, ADR-0003)
// ====================================================

/// <summary>
/// Shape trả về cho AI (KEY CODE ở wire). §17B.2.2.
/// </summary>
public sealed class GetPriceTablesData
{
    public string Contract { get; init; } = "contract: 0.5 — 2026-09-26";
    public string Table { get; init; } = string.Empty;
    public string EffectiveDate { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty array, so a result with no matches sends [] rather than null.
    /// </summary>
    public JArray Rows { get; init; } = new JArray();
    public int TotalRows { get; init; }
    /// <summary>
    /// These three properties go out under the explicit JSON names given here, not under their C#
    /// property names.
    /// </summary>
    [JsonProperty("gom_vat")] public bool IncludesVat { get; init; }
    [JsonProperty("thue_suat_vat")] public decimal VatRate { get; init; }
    /// <summary>
    /// There is no initializer, so this serializes as null unless the builder sets it.
    /// </summary>
    [JsonProperty("cach_tinh")] public string PriceRule { get; init; }
    public QueryFreshnessView Freshness { get; init; } = new QueryFreshnessView();
}

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

// ====================================================
//  §17B.2 — Bảng giá ô tô + phụ tùng (tra-cứu, ADR-0003)
// ====================================================

/// <summary>
/// Input. §17B.2.1.
/// </summary>
public sealed class GetPriceTablesInput
{
    public string Table { get; set; }

    /// <summary>
    /// Optional, so it stays null when the request omits it.
    /// </summary>
    public string EffectiveDate { get; set; }

    /// <summary>
    /// Defaults to false when not supplied.
    /// </summary>
    public bool IncludeHistory { get; set; }
}

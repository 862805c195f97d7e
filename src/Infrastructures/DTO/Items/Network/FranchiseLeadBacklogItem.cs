/*
 * Shape of a lead backlog report: a generation timestamp, column and status lists, one overall
 * aging table, one aging table per province, and per-province rows with a separate total row.
 * Every collection and nested object starts non-null, so an empty report serializes with empty
 * lists rather than nulls.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

public class FranchiseLeadBacklogItem
{
    public System.DateTimeOffset GeneratedAt { get; set; }
    public System.Collections.Generic.List<FranchiseLeadBacklogColumnItem> Columns { get; set; } = new();
    public System.Collections.Generic.List<FranchiseLeadBacklogStatusItem> Statuses { get; set; } = new();
    public FranchiseLeadAgingTableItem Aging { get; set; } = new();
    public System.Collections.Generic.List<FranchiseLeadAgingTableItem> AgingByProvince { get; set; } = new();
    public System.Collections.Generic.List<FranchiseLeadProvinceRowItem> ByProvince { get; set; } = new();
    public FranchiseLeadProvinceRowItem ByProvinceTotal { get; set; } = new();
}

public class FranchiseLeadAgingTableItem
{
    public string? ProvinceCode { get; set; }
    public string? ProvinceName { get; set; }
    public int Total { get; set; }
    public System.Collections.Generic.List<FranchiseLeadAgingRowItem> Rows { get; set; } = new();
    /// <summary>
    /// Counts has no length check against Columns; any alignment between the two rests on the code
    /// that fills both.
    /// </summary>
    public System.Collections.Generic.List<int> Counts { get; set; } = new();
}

public class FranchiseLeadAgingRowItem
{
    public int Status { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public int Total { get; set; }
    public System.Collections.Generic.List<int> Counts { get; set; } = new();
}

public class FranchiseLeadProvinceRowItem
{
    public string? ProvinceCode { get; set; }
    /// <summary>
    /// ProvinceName is non-nullable here, unlike in the aging table, while ProvinceCode stays
    /// nullable.
    /// </summary>
    public string ProvinceName { get; set; } = string.Empty;
    public int Open { get; set; }
    public int Total { get; set; }
    public System.Collections.Generic.List<int> Counts { get; set; } = new();
}

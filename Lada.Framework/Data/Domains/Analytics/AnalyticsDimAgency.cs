/*
 * Holds one agency as a flat analytics dimension row with no audit fields. Its kind uses the
 * categories AgencyType enum, and ParentId and BranchId are nullable.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.Categories;

namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Chiều bưu cục cho phân tích.</summary>
public class AnalyticsDimAgency
{
    public int AgencyId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public AgencyType Type { get; set; }
    public int? ParentId { get; set; }
    public int? BranchId { get; set; }
    public string? ProvinceCode { get; set; }
    public bool IsActive { get; set; }
}

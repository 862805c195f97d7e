using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Một ô của bảng giá nội bộ: tuyến (hoặc không, với bảng chỉ theo cột), loại giá và nấc cân.
/// Value = BasePrice × Coefficient làm tròn, hoặc giá nhập tay khi Coefficient trống.
/// </summary>
public class InternalPriceCell : BaseEntityWithKey<int>
{
    public int VersionId { get; set; }
    public InternalPriceVersion? Version { get; set; }

    public int? RouteId { get; set; }
    public string? RouteName { get; set; }
    public PriceType PriceType { get; set; }
    public int MinWeight { get; set; }
    public int MaxWeight { get; set; }
    public int StepWeight { get; set; }

    /// <summary>Listed price the cell was built from.</summary>
    public decimal BasePrice { get; set; }
    public decimal? Coefficient { get; set; }
    public decimal Value { get; set; }

    /// <summary>Set when the value was corrected by hand after generation.</summary>
    public bool IsOverridden { get; set; }
    public int SortOrder { get; set; }
}

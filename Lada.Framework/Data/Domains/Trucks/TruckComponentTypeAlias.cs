using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Tên gọi khác của loại phụ tùng, để khớp dòng phiếu bảo dưỡng.
/// </summary>
public class TruckComponentTypeAlias : BaseEntityWithKey<int>
{
    public int ComponentTypeId { get; set; }
    public string? Alias { get; set; }
    public string? NormalizedAlias { get; set; }
    public ComponentTypeAliasSource Source { get; set; }
    public virtual TruckComponentType? ComponentType { get; set; }
}

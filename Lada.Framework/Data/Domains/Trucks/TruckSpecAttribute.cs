using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Danh mục thuộc tính thông số xe.
/// </summary>
public class TruckSpecAttribute : BaseEntityWithKey<int>
{
    public string? Name { get; set; }
}

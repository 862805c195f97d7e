using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Tài sản đi kèm xe tải.
/// </summary>
public class TruckAsset : BaseEntityWithKey<int>
{
    public int TruckId { get; set; }
    public string? Name { get; set; }
    public int LifeCycle { get; set; }
    public decimal UnitPrice { get; set; }
    public float Quantity { get; set; }
}

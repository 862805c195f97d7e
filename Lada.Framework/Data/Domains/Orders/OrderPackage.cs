using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// Kiện hàng của đơn. Weight is stored in grams and the dimensions in millimetres (the mapping
/// profiles convert them to kg and cm); SubTotalWeight is the chargeable weight of all Quantity
/// pieces.
/// </summary>
public class OrderPackage : BaseEntityWithKey<int>
{
    public int OrderId { get; set; }
    public virtual Order? Order { get; set; }

    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Picture { get; set; }
    public string? Note { get; set; }
    public int Weight { get; set; }
    public int Length { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Quantity { get; set; }
    public int SubTotalWeight { get; set; }
    public int? GoodsCategoryId { get; set; }

    public virtual ICollection<OrderGoodsAttribute> GoodsAttributes { get; set; } = new List<OrderGoodsAttribute>();
}

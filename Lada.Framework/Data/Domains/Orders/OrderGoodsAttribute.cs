using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// Thuộc tính hàng hóa đã chọn cho đơn (or for one package when OrderPackageId is set), with the
/// attribute's name, option and price copied at the time of choosing.
/// </summary>
public class OrderGoodsAttribute : BaseEntityWithKey<int>
{
    public int OrderId { get; set; }
    public virtual Order? Order { get; set; }
    public int? OrderPackageId { get; set; }
    public virtual OrderPackage? OrderPackage { get; set; }

    public int AttributeId { get; set; }
    public string AttributeName { get; set; } = "";
    public GoodsAttributeType AttributeType { get; set; }
    public int? OptionId { get; set; }
    public string? OptionLabel { get; set; }
    public decimal Price { get; set; }
    public string? ValueText { get; set; }
    public decimal? ValueNumber { get; set; }
    public int DisplayOrder { get; set; }
}

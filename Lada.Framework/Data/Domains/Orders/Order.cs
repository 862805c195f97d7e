using System.ComponentModel.DataAnnotations.Schema;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Crm;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// Đơn hàng. The order row holds who and what; its operations (OrderOps), money (OrderFin) and
/// timestamps (OrderTimeTrack) each live in a row of their own that shares the order's Id.
/// </summary>
public class Order : BaseEntityWithKey<int>
{
    /// <summary>Mã vận đơn</summary>
    public string Code { get; set; } = "";
    /// <summary>Mã tham chiếu của đối tác</summary>
    public string? PartnerCode { get; set; }
    /// <summary>Tên sản phẩm</summary>
    public string? ProductName { get; set; }
    public string? Note { get; set; }

    public int CustomerId { get; set; }
    public virtual Customer? Customer { get; set; }

    /// <summary>Sale phụ trách</summary>
    public int SaleId { get; set; }
    public int SaleAgencyId { get; set; }
    /// <summary>Chi nhánh bán (null until the franchise ledger stamps it)</summary>
    public int? SellerAgencyId { get; set; }
    /// <summary>Chi nhánh tạo đơn (null until the franchise ledger stamps it)</summary>
    public int? CreatedAgencyId { get; set; }
    public int? PurchasePriceVersionId { get; set; }
    public int? PriceRouteId { get; set; }

    /// <summary>Loại hàng hóa chính</summary>
    public int? GoodsCategoryId { get; set; }
    public bool IsReturnSameAsSource { get; set; } = true;
    public bool IsVatRequired { get; set; }
    public int? VatInfoId { get; set; }

    /// <summary>COD columns read by the finance reports.</summary>
    public bool IsCod { get; set; }
    public bool CodPayState { get; set; }
    public DateTimeOffset? CodDate { get; set; }
    public decimal CodFee { get; set; }

    public virtual OrderOps? OrderOps { get; set; }
    public virtual OrderFin? OrderFin { get; set; }
    public virtual OrderTimeTrack? OrderTimeTrack { get; set; }
    public virtual ICollection<OrderAddress> Addresses { get; set; } = new List<OrderAddress>();
    public virtual ICollection<OrderPackage> Packages { get; set; } = new List<OrderPackage>();
    public virtual ICollection<OrderGoodsAttribute> GoodsAttributes { get; set; } = new List<OrderGoodsAttribute>();
    public virtual ICollection<OrderTrack> Tracks { get; set; } = new List<OrderTrack>();

    /// <summary>Khối lượng tính cước (from OrderFin; 0 when not loaded).</summary>
    [NotMapped]
    public int ChargeWeight => OrderFin?.ChargeWeight ?? 0;
    /// <summary>Tổng cước (from OrderFin; 0 when not loaded).</summary>
    [NotMapped]
    public decimal TotalFee => OrderFin?.TotalFee ?? 0;
    /// <summary>Tiền thu hộ (from OrderFin; 0 when not loaded).</summary>
    [NotMapped]
    public decimal CollectAmount => OrderFin?.CollectAmount ?? 0;
}

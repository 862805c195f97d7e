using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Network;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// Tài chính của đơn hàng: cước, thu hộ (COD) and who holds each amount. Id is the order's Id
/// (one row per order). Each amount (source fee, dest fee, transfer fee, deduct-COD fee, COD)
/// has a cashier currently holding it, the first cashier who collected it (Original...) and a
/// stage (<see cref="OrderFeeStage"/> / <see cref="OrderCodStage"/>).
/// </summary>
public class OrderFin : BaseEntityWithKey<int>
{
    public virtual Order? Order { get; set; }

    /// <summary>Khối lượng tính cước (gram)</summary>
    public int ChargeWeight { get; set; }
    /// <summary>Khối lượng tính cước chốt theo cước chính thức (gram), first one kept.</summary>
    public int? ChargeWeightGram { get; set; }
    public int? OfficialChargeWeightGram { get; set; }

    public PayFeeType PayFeeType { get; set; }

    /// <summary>Tiền thu hộ</summary>
    public decimal CollectAmount { get; set; }
    /// <summary>true = tiền thu hộ đã gồm cước</summary>
    public bool CodIncludeFee { get; set; } = true;
    public decimal CodFee { get; set; }

    /// <summary>Cước chính</summary>
    public decimal Fee { get; set; }
    public decimal Discount { get; set; }
    public decimal GoodsAttributeFee { get; set; }
    public decimal InsuranceFee { get; set; }
    public decimal PickupSubFee { get; set; }
    public decimal DeliverySubFee { get; set; }
    public decimal ReturnFee { get; set; }
    public decimal VatFee { get; set; }
    public int? VatInfoId { get; set; }
    /// <summary>
    /// Tổng cước, always worked out from the parts (prices include VAT). It is also a column, so
    /// queries can filter on it; the value set is ignored.
    /// </summary>
    public decimal TotalFee
    {
        get => Fee + GoodsAttributeFee + CodFee + PickupSubFee + DeliverySubFee + InsuranceFee - Discount;
        set { }
    }
    public decimal TotalFeeAfterVat
    {
        get => TotalFee;
        set { }
    }
    public decimal TotalFeeBeforeVat
    {
        get => TotalFee - VatFee;
        set { }
    }
    public decimal ReconciliationAmount { get; set; }

    /// <summary>Cước thu ở đầu gửi</summary>
    public decimal SourceFee { get; set; }
    public int SourceFeeCashierId { get; set; }
    public string? SourceFeeCashierUsername { get; set; }
    public int? SourceFeeCashierAgencyId { get; set; }
    public DateTimeOffset? SourceFeeCollectedTime { get; set; }
    public decimal? SourceFeeCollectedAmount { get; set; }
    public OrderFeeStage SourceFeeStage { get; set; }
    public int? OriginalSourceFeeCashierId { get; set; }
    public string? OriginalSourceFeeCashierUsername { get; set; }

    /// <summary>Cước thu ở đầu nhận</summary>
    public decimal DestFee { get; set; }
    public int DestFeeCashierId { get; set; }
    public string? DestFeeCashierUsername { get; set; }
    public int? DestFeeCashierAgencyId { get; set; }
    public DateTimeOffset? DestFeeCollectedTime { get; set; }
    public OrderFeeStage DestFeeStage { get; set; }
    public int? OriginalDestFeeCashierId { get; set; }
    public string? OriginalDestFeeCashierUsername { get; set; }

    /// <summary>Cước chuyển khoản</summary>
    public decimal TransferFee { get; set; }
    public int TransferFeeCashierId { get; set; }
    public string? TransferFeeCashierUsername { get; set; }
    public OrderFeeStage TransferFeeStage { get; set; }

    /// <summary>Cước trừ vào COD</summary>
    public decimal DeductCodFee { get; set; }
    public int DeductCodFeeCashierId { get; set; }
    public string? DeductCodFeeCashierUsername { get; set; }
    public OrderFeeStage DeductCodFeeStage { get; set; }

    /// <summary>Thu hộ (COD)</summary>
    public int CodCashierId { get; set; }
    public string? CodCashierUsername { get; set; }
    public int? CodCashierAgencyId { get; set; }
    public DateTimeOffset? CodCollectedTime { get; set; }
    public OrderCodStage CodStage { get; set; }
    public int? OriginalCodCashierId { get; set; }
    public string? OriginalCodCashierUsername { get; set; }

    /// <summary>Franchise ledger: price stamps, held parts and the official (locked) fee.</summary>
    public int? PurchasePriceVersionId { get; set; }
    public int? PriceRouteId { get; set; }
    public decimal FeeSourceCollected { get; set; }
    public int FeeSourceHeld { get; set; }
    public int FeeDestHeld { get; set; }
    public int CodFeeHeld { get; set; }
    public bool CodBelowFeeHold { get; set; }
    public bool CodBelowFeeHoldActive { get; set; }
    public decimal? OfficialFee { get; set; }
    public DateTimeOffset? OfficialFeeAt { get; set; }
    public DateTimeOffset? OfficialFeeLockedAt { get; set; }
    public OfficialFeeSource? OfficialFeeSource { get; set; }
}

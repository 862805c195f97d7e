using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Một bút toán của sổ ví nhượng quyền: theo đơn (COD, cước, thu hộ ...) hoặc theo ví (nạp, rút,
/// điều chỉnh, quyết toán). Amount dương là bưu cục được nhận, âm là phải trả.
/// </summary>
public class FranchiseWalletEntry : BaseEntityWithKey<long>
{
    public int WalletId { get; set; }
    public int AgencyId { get; set; }
    public int? OrderId { get; set; }
    public string? OrderCode { get; set; }
    public FranchiseOrderRole? OrderRole { get; set; }

    public WalletEntryType EntryType { get; set; }
    public string EntryCode { get; set; } = string.Empty;
    public decimal Amount { get; set; }

    /// <summary>Shown on the statement but not counted in the balance.</summary>
    public bool IsInformational { get; set; }
    public WalletEntryStatus Status { get; set; }
    public WalletEventType EventType { get; set; }

    /// <summary>Order of the events of one order and agency; manual lines number on from the largest.</summary>
    public int EventSeq { get; set; }
    public WalletMoneyComponent MoneyComponent { get; set; }
    public DateTimeOffset EventAt { get; set; }
    public DateTimeOffset? PostedAt { get; set; }

    public int? PriceVersionId { get; set; }
    public string? PriceVersionCode { get; set; }
    public int? PriceCellId { get; set; }
    public int? RouteId { get; set; }
    public decimal? ChargeWeightGram { get; set; }

    /// <summary>Amount the line was computed from, and whether it was the official fee.</summary>
    public decimal? BaseAmount { get; set; }
    public bool BaseIsOfficial { get; set; }

    /// <summary>How the order's fee was paid when the event happened.</summary>
    public Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType? PayFeeTypeAtEvent { get; set; }

    /// <summary>How the line was computed, in words.</summary>
    public string? Basis { get; set; }
    public string? Reason { get; set; }

    public int? CounterpartyAgencyId { get; set; }
    public int? CashierUserId { get; set; }
    public string? CashierUserName { get; set; }
    public int? CashierAgencyId { get; set; }

    public long? ReversalOfEntryId { get; set; }
    public long? ReferenceEntryId { get; set; }
    public int? SettlementId { get; set; }

    // Two-step approval of manual lines above the threshold.
    public int? ApprovedBy { get; set; }
    public string? ApprovedByUserName { get; set; }
    public DateTimeOffset? ApprovedAt { get; set; }
    public int? SecondApprovedBy { get; set; }
    public string? SecondApprovedByUserName { get; set; }
    public DateTimeOffset? SecondApprovedAt { get; set; }

    // Return-fee debt book: state of a ReturnFeeDebt line and the slip/order that offsets it.
    public FranchiseReturnFeeDebtStatus? DebtStatus { get; set; }
    public int? DebtSlipId { get; set; }
    public int? DebtOffsetOrderId { get; set; }
    public DateTimeOffset? DebtReservedAt { get; set; }

    /// <summary>Debt total booked for the slip when the line was reserved for it.</summary>
    public decimal? DebtBookedTotalAtReserve { get; set; }
    public DateTimeOffset? DebtClosedAt { get; set; }

    /// <summary>How a closed debt was settled (a <see cref="FranchiseReturnFeeDebtResolution"/> name).</summary>
    public string? DebtResolution { get; set; }
    public string? DebtClosedByUserName { get; set; }
    public string? DebtNote { get; set; }
}

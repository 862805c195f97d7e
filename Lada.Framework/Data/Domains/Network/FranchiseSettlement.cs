using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Phiếu quyết toán tháng của một bưu cục nhượng quyền: số dư đầu kỳ, số phát sinh (NetAmount),
/// số dư cuối kỳ; gửi bưu cục → xác nhận (hoặc tự xác nhận khi quá hạn) → khoá → xuất hoá đơn.
/// </summary>
public class FranchiseSettlement : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public int WalletId { get; set; }

    /// <summary>yyyyMM, e.g. 202605.</summary>
    public int Period { get; set; }
    public string Code { get; set; } = string.Empty;
    public FranchiseSettlementStatus Status { get; set; }
    public DateTimeOffset PeriodFrom { get; set; }
    public DateTimeOffset PeriodTo { get; set; }

    public decimal OpeningBalance { get; set; }
    public decimal NetAmount { get; set; }
    public decimal ClosingBalance { get; set; }
    public int EntryCount { get; set; }

    public DateTimeOffset? PublishedAt { get; set; }
    public string? PublishedByUserName { get; set; }
    public DateTime? ConfirmDeadline { get; set; }
    public int? ConfirmedBy { get; set; }
    public string? ConfirmedByUserName { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }
    public bool IsAutoConfirmed { get; set; }
    public DateTimeOffset? LockedAt { get; set; }
    public string? LockedByUserName { get; set; }
    public string? InvoiceNoFenlelixToAgency { get; set; }
    public string? InvoiceNoAgencyToFenlelix { get; set; }
    public DateTimeOffset? InvoicedAt { get; set; }
    public string? InvoicedByUserName { get; set; }
    public string? Note { get; set; }
}

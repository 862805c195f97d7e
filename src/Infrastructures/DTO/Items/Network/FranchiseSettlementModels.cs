using System;
using System.Collections.Generic;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Quyền dẫn đường đối soát ủy quyền — kỳ đối soát.</summary>
public class FranchiseSettlementNavPermissionItem
{
    /// <summary>Tính kỳ / khóa kỳ.</summary>
    public bool CanManage { get; set; }

    /// <summary>Xác nhận biên bản.</summary>
    public bool CanConfirm { get; set; }

    /// <summary>Nhà mạng xem kỳ & biên bản của mình — chỉ áp tài khoản nhà mạng.</summary>
    public bool CanViewOwn { get; set; }

    /// <summary>Agency của nhà mạng (0 khi không phải).</summary>
    public int OwnAgencyId { get; set; }

    /// <summary>Tên nhà mạng của mình.</summary>
    public string? OwnAgencyName { get; set; }
}

/// <summary>Dòng kỳ đối soát trong danh sách.</summary>
public class FranchiseSettlementItem
{
    /// <summary>
    /// Database key of the settlement period. The FranchiseWalletEntryItem.SettlementId field
    /// refers to this value.
    /// </summary>
    public int Id { get; set; }

    /// <summary>AgencyId nhà mạng ủy quyền.</summary>
    public int AgencyId { get; set; }

    public string AgencyCode { get; set; } = string.Empty;
    public string AgencyName { get; set; } = string.Empty;

    /// <summary>
    /// Numeric key of the period. PeriodLabel and Code are display strings for the same period, so
    /// change all three together.
    /// </summary>
    public int Period { get; set; }

    /// <summary>Nhãn hiển thị: 09/2026.</summary>
    public string PeriodLabel { get; set; } = string.Empty;

    /// <summary>FS-202609-0002.</summary>
    public string Code { get; set; } = string.Empty;

    public FranchiseSettlementStatus Status { get; set; }
    public string StatusName { get; set; } = string.Empty;

    /// <summary>
    /// Bounds of the period. The opening, net and closing balances and EntryCount all cover this
    /// range.
    /// </summary>
    public DateTimeOffset PeriodFrom { get; set; }
    public DateTimeOffset PeriodTo { get; set; }

    /// <summary>Số dư đầu kỳ.</summary>
    public decimal OpeningBalance { get; set; }

    /// <summary>Tổng bút toán trong kỳ.</summary>
    public decimal NetAmount { get; set; }

    /// <summary>Số dư cuối kỳ.</summary>
    public decimal ClosingBalance { get; set; }

    /// <summary>Số bút toán ghi nhận trong kỳ.</summary>
    public int EntryCount { get; set; }

    public DateTimeOffset? PublishedAt { get; set; }
    public string? PublishedByUserName { get; set; }
    /// <summary>
    /// This is a DateTime with no offset, unlike the DateTimeOffset stamps around it. Convert it
    /// with care when comparing against those stamps.
    /// </summary>
    public DateTime? ConfirmDeadline { get; set; }
    public string? ConfirmedByUserName { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }
    /// <summary>
    /// Set when the period was confirmed without a user. ConfirmedByUserName can then be empty
    /// while ConfirmedAt is set.
    /// </summary>
    public bool IsAutoConfirmed { get; set; }
    public DateTimeOffset? LockedAt { get; set; }
    public string? LockedByUserName { get; set; }
    /// <summary>
    /// There is one invoice number per direction. Each matches a table in the detail:
    /// FenlelixToAgency and AgencyToFenlelix.
    /// </summary>
    public string? InvoiceNoFenlelixToAgency { get; set; }
    public string? InvoiceNoAgencyToFenlelix { get; set; }
    public DateTimeOffset? InvoicedAt { get; set; }
    public string? InvoicedByUserName { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

/// <summary>Dòng phụ lục 1 biên bản — danh sách đơn thu hộ.</summary>
public class FranchiseK1AppendixItem
{
    /// <summary>Đại lý hoặc shipper đã thu tiền.</summary>
    public string CollectedBy { get; set; } = string.Empty;

    /// <summary>
    /// OrderId and OrderCode are nullable, so an appendix row can exist without an order.
    /// </summary>
    public int? OrderId { get; set; }
    public string? OrderCode { get; set; }
    public decimal TotalFee { get; set; }
    public DateTimeOffset EventAt { get; set; }
}

/// <summary>Khả năng xử lý kỳ đối soát theo trạng thái hiện tại.</summary>
public class FranchiseSettlementActions
{
    /// <summary>
    /// Each flag says whether that action is allowed in the current status. These are the flags a
    /// client should read, rather than working the rules out from Status itself.
    /// </summary>
    public bool CanRefresh { get; set; }
    public bool CanPublish { get; set; }
    public bool CanConfirm { get; set; }
    public bool CanLock { get; set; }
    public bool CanMarkInvoiced { get; set; }
    public bool CanExport { get; set; }
    public bool CanAddAdjustment { get; set; }
}

/// <summary>Chi tiết kỳ đối soát.</summary>
public class FranchiseSettlementDetail
{
    /// <summary>
    /// Settlement, Actions, Minutes and every list start non-null. An empty detail therefore
    /// serialises with empty objects and arrays instead of null.
    /// </summary>
    public FranchiseSettlementItem Settlement { get; set; } = new FranchiseSettlementItem();

    /// <summary>Thuế suất VAT của kỳ.</summary>
    public decimal VatRate { get; set; }

    public List<FranchiseWalletTypeTotal> Totals { get; set; } = new List<FranchiseWalletTypeTotal>();

    /// <summary>Fenlelix viết cho nhà mạng — bảng bên trái.</summary>
    public List<FranchiseStatementLineItem> FenlelixToAgency { get; set; } = new List<FranchiseStatementLineItem>();

    /// <summary>Nhà mạng viết cho Fenlelix — bảng bên phải.</summary>
    public List<FranchiseStatementLineItem> AgencyToFenlelix { get; set; } = new List<FranchiseStatementLineItem>();

    /// <summary>Phụ lục 1.</summary>
    public List<FranchiseK1AppendixItem> K1Appendix { get; set; } = new List<FranchiseK1AppendixItem>();

    /// <summary>
    /// These totals are stored apart from the lists they sum. Anything that edits FenlelixToAgency
    /// or AgencyToFenlelix must update them too.
    /// </summary>
    public decimal FenlelixToAgencyTotal { get; set; }
    public decimal AgencyToFenlelixTotal { get; set; }
    public FranchiseSettlementActions Actions { get; set; } = new FranchiseSettlementActions();

    /// <summary>Biên bản chuẩn hóa.</summary>
    public FranchiseSettlementMinutesItem Minutes { get; set; } = new FranchiseSettlementMinutesItem();

    /// <summary>Các dòng bán hàng cho khách khai trên biên bản.</summary>
    public List<FranchiseSaleToCustomerItem> SaleToCustomer { get; set; } = new List<FranchiseSaleToCustomerItem>();

    /// <summary>
    /// This is the sum for the SaleToCustomer list and is stored separately from it.
    /// </summary>
    public decimal SaleToCustomerTotal { get; set; }

    /// <summary>Đơn trong vùng.</summary>
    public List<FranchiseIntraRegionOrderItem> IntraRegionOrders { get; set; } = new List<FranchiseIntraRegionOrderItem>();

    /// <summary>
    /// This is the sum for the IntraRegionOrders list and is stored separately from it.
    /// </summary>
    public decimal IntraRegionTotal { get; set; }
}

/// <summary>Đơn trong vùng khai trên biên bản.</summary>
public class FranchiseIntraRegionOrderItem
{
    /// <summary>
    /// OrderId is required here, unlike the appendix and sale rows, because every row in this list
    /// is an order.
    /// </summary>
    public int OrderId { get; set; }
    public string? OrderCode { get; set; }
    public DateTimeOffset? LockedAt { get; set; }
    public string PayFeeTypeName { get; set; } = string.Empty;
    public int? DeclaredWeightGram { get; set; }
    public decimal Fee { get; set; }
}

/// <summary>Biên bản chuẩn hóa — tổng theo mã bút toán.</summary>
public class FranchiseSettlementMinutesItem
{
    /// <summary>
    /// These are the summed figures for the minutes. MovementByCode breaks MovementTotal down by
    /// entry code.
    /// </summary>
    public decimal OpeningBalance { get; set; }
    public decimal MovementTotal { get; set; }
    public decimal DepositTotal { get; set; }
    public decimal WithdrawalTotal { get; set; }
    public decimal ClosingBalance { get; set; }
    public List<FranchiseWalletTypeTotal> MovementByCode { get; set; } = new List<FranchiseWalletTypeTotal>();
}

/// <summary>Một dòng bán hàng cho khách tại biên bản.</summary>
public class FranchiseSaleToCustomerItem
{
    /// <summary>
    /// OrderId is nullable, so a sale line need not be tied to an order.
    /// </summary>
    public int? OrderId { get; set; }
    public string? OrderCode { get; set; }
    public decimal Amount { get; set; }
    public DateTimeOffset EventAt { get; set; }

    /// <summary>SaleToCustomer / SaleDepositPenalty.</summary>
    public string Kind { get; set; } = string.Empty;
}

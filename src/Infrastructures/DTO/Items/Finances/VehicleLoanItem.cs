/*
 * Holds the data carriers for truck loans: a loan summary with its interest periods and settlement
 * totals, scheduled repayments with planned and actual figures, and a settlement with its fee
 * lines. Schedule rows and settlements refer back through VehicleLoanId, and a fee points to an
 * expense voucher through ExpenseId. VehicleLoanItem embeds its interest periods and
 * LoanSettlementItem embeds its fees. No type here derives one figure from another; every amount
 * and count is a settable value.
 */
using System;
using System.Collections.Generic;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Summary of one loan, which can cover several trucks, counted in TruckCount with their names held
/// as one string in TruckNames.
/// </summary>
public class VehicleLoanItem
{
    public int Id { get; set; }
    public int TruckCount { get; set; }
    public string TruckNames { get; set; } = string.Empty;
    /// <summary>
    /// LoanAmount, TotalPurchasePrice and DownPayment are kept separately, so any rule tying them
    /// together must be kept by whoever fills the item.
    /// </summary>
    public decimal LoanAmount { get; set; }
    public decimal TotalPurchasePrice { get; set; }
    public decimal DownPayment { get; set; }
    public decimal InterestRate { get; set; }
    public int TermMonths { get; set; }
    public DateTimeOffset StartDate { get; set; }
    /// <summary>
    /// Day of the month an installment falls due; no range check is made here.
    /// </summary>
    public int MonthlyPaymentDay { get; set; }
    public string BankName { get; set; } = string.Empty;
    public string ContractNumber { get; set; } = string.Empty;
    public decimal CurrentPrincipalBalance { get; set; }
    public decimal TotalInterestPaid { get; set; }
    public decimal TotalPrincipalPaid { get; set; }
    public VehicleLoanStatus Status { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTimeOffset CreatedTime { get; set; }
    /// <summary>
    /// PaidPeriods and TotalPeriods together give progress, for example 4 of 36 paid; TotalPeriods
    /// is not taken from TermMonths in this class.
    /// </summary>
    public int PaidPeriods { get; set; }
    public int TotalPeriods { get; set; }
    public string InterestRateDescription { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so periods can be added without a null check unless it is replaced
    /// with null.
    /// </summary>
    public List<LoanInterestPeriodItem> InterestPeriods { get; set; } = new();

    /// <summary>
    /// Trạng thái tất toán (null nếu chưa tất toán)
    /// </summary>
    public int? SettlementStatus { get; set; }

    /// <summary>
    /// Đã có tất toán hay chưa
    /// </summary>
    public bool HasSettlement { get; set; }

    /// <summary>
    /// Tổng số tiền tất toán
    /// </summary>
    public decimal SettlementTotalAmount { get; set; }

    /// <summary>
    /// Số tiền phí đã thanh toán
    /// </summary>
    public decimal SettlementPaidAmount { get; set; }

    /// <summary>
    /// Số tiền phí còn chờ thanh toán
    /// </summary>
    public decimal SettlementPendingAmount { get; set; }

    /// <summary>
    /// Tiến độ duyệt các phí tất toán (vd: "2/3 đã duyệt")
    /// </summary>
    public string SettlementApprovalProgress { get; set; } = string.Empty;
}

/// <summary>
/// One installment row: the planned principal, interest and total beside nullable actual figures,
/// which stay null when no actual payment is filled in.
/// </summary>
public class LoanRepaymentScheduleItem
{
    public int Id { get; set; }
    public int VehicleLoanId { get; set; }
    public int PeriodNumber { get; set; }
    public DateTimeOffset DueDate { get; set; }
    public decimal PrincipalAmount { get; set; }
    public decimal InterestAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal RemainingBalance { get; set; }
    public DateTimeOffset? ActualPaidDate { get; set; }
    public decimal? ActualPaidAmount { get; set; }
    public decimal? ActualPrincipalAmount { get; set; }
    public decimal? ActualInterestAmount { get; set; }
    public decimal? ActualInterestRate { get; set; }
    public decimal InterestRate { get; set; }
    public LoanPaymentStatus Status { get; set; }
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// A rate band over loan months FromMonth to ToMonth, held as an annual rate.
/// </summary>
public class LoanInterestPeriodItem
{
    public int Id { get; set; }
    public int FromMonth { get; set; }
    public int ToMonth { get; set; }
    public decimal AnnualInterestRate { get; set; }
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Item tất toán tổng hợp
/// </summary>
public class LoanSettlementItem
{
    public int Id { get; set; }
    public int VehicleLoanId { get; set; }
    public DateTimeOffset SettlementDate { get; set; }
    public decimal TotalSettlementAmount { get; set; }
    public decimal PrincipalBalanceAtSettlement { get; set; }
    public LoanSettlementStatus Status { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTimeOffset CreatedTime { get; set; }
    /// <summary>
    /// Fee lines of this settlement; starts as an empty list.
    /// </summary>
    public List<LoanSettlementFeeItem> Fees { get; set; } = new();
}

/// <summary>
/// Item phí tất toán chi tiết
/// </summary>
public class LoanSettlementFeeItem
{
    public int Id { get; set; }
    public string FeeName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public SettlementFeePaymentStatus PaymentStatus { get; set; }
    public SettlementPaymentMethod PaymentMethod { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankAccountHolderName { get; set; }
    public string? BankName { get; set; }
    /// <summary>
    /// Links the fee to an expense voucher; ExpenseStatus keeps that voucher's status as a raw int,
    /// with its display text in ExpenseStatusName.
    /// </summary>
    public Guid? ExpenseId { get; set; }
    public int? ExpenseStatus { get; set; }
    public DateTimeOffset? PaidDate { get; set; }
    public string ExpenseStatusName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}

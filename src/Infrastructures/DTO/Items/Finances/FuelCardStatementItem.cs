/*
 * Carries one fuel card statement for display: the billing period, due date, charge and payment
 * totals, status, and the card number and bank name held alongside the card ID.
 */
using System;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

public class FuelCardStatementItem
{
    public int Id { get; set; }
    public int FuelCardId { get; set; }
    public DateTimeOffset StatementDate { get; set; }
    public DateTimeOffset PeriodFrom { get; set; }
    public DateTimeOffset PeriodTo { get; set; }
    public DateTimeOffset DueDate { get; set; }
    public decimal TotalCharges { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// Stored as given; nothing here recomputes it from TotalCharges and PaidAmount.
    /// </summary>
    public decimal OutstandingAmount { get; set; }
    public FuelCardStatementStatus Status { get; set; }
    public DateTimeOffset? ActualPaymentDate { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
    public int TransactionCount { get; set; }
    public string FuelCardNumber { get; set; } = string.Empty;
    public string FuelCardBankName { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}

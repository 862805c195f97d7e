/*
 * Carries a fuel card statement: its billing period, due date, total charges, amount paid, status,
 * notes and the user who last updated it.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class FuelCardStatementModel
{
    public int Id { get; set; }
    public int FuelCardId { get; set; }
    public DateTimeOffset StatementDate { get; set; }
    public DateTimeOffset PeriodFrom { get; set; }
    public DateTimeOffset PeriodTo { get; set; }
    public DateTimeOffset DueDate { get; set; }
    public decimal TotalCharges { get; set; }
    public decimal PaidAmount { get; set; }
    public FuelCardStatementStatus Status { get; set; }
    /// <summary>
    /// Stays null until an actual payment date is set; nothing in this class ties it to PaidAmount
    /// or Status.
    /// </summary>
    public DateTimeOffset? ActualPaymentDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

/*
 * Holds one billing statement for a fuel card: statement, period and due dates, total charges,
 * paid and outstanding amounts, the actual payment date, status, and the transactions it covers.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A fuel card's monthly statement from the bank and its payment.
/// </summary>
public class FuelCardStatement : BaseEntityWithKey<int>
{
    public int FuelCardId { get; set; }
    public FuelCard FuelCard { get; set; }
    public DateTimeOffset StatementDate { get; set; }
    public DateTimeOffset PeriodFrom { get; set; }
    public DateTimeOffset PeriodTo { get; set; }
    public DateTimeOffset DueDate { get; set; }
    public decimal TotalCharges { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// OutstandingAmount is stored, and nothing here derives it from TotalCharges and PaidAmount.
    /// </summary>
    public decimal OutstandingAmount { get; set; }
    public DateTimeOffset? ActualPaymentDate { get; set; }
    public FuelCardStatementStatus Status { get; set; }
    public string? Notes { get; set; }
    public ICollection<FuelCardTransaction> FuelCardTransactions { get; set; }
}

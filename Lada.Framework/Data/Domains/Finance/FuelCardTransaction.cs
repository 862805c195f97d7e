/*
 * Holds one fuel card charge, keyed by a Guid and optionally linked to a statement and a refill,
 * with its date, type, amount, location, status, reconciliation and bank-payment flags, and import
 * traces.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// One line of a fuel card statement, matched to the refill it paid for.
/// </summary>
public class FuelCardTransaction : BaseEntityWithKey<Guid>
{
    public int FuelCardId { get; set; }
    public FuelCard FuelCard { get; set; }
    public int? FuelCardStatementId { get; set; }
    public int? FuelRefillId { get; set; }
    public DateTimeOffset TransactionDate { get; set; }
    public string? TransactionType { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// RawAmount is kept beside Amount, so the two can differ.
    /// </summary>
    public decimal RawAmount { get; set; }
    public string? Currency { get; set; }
    public string? Location { get; set; }
    public FuelCardTransactionStatus Status { get; set; }
    public bool IsReconciled { get; set; }
    /// <summary>
    /// IsPaidToBank is a flag while PaidToBank is a nullable time, and nothing here keeps the two
    /// consistent.
    /// </summary>
    public bool IsPaidToBank { get; set; }
    public DateTimeOffset? PaidToBank { get; set; }
    public string? RawData { get; set; }
    public int ImportRowNumber { get; set; }
    public string? ProcessNote { get; set; }
}

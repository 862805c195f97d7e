/*
 * Holds one imported bank statement line, keyed by a Guid: dates, description, debit and credit
 * amounts, running balance, counterparty details and raw source data, plus a processing status and
 * note.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// One line of an imported bank statement.
/// </summary>
public class BankTransaction : BaseEntityWithKey<Guid>
{
    public int BankAccountId { get; set; }
    public BankAccount BankAccount { get; set; }
    public Guid? ImportId { get; set; }
    /// <summary>
    /// ImportRowNumber and RawData tie the stored line back to its position and raw form in the
    /// imported file.
    /// </summary>
    public int ImportRowNumber { get; set; }
    public string TransactionCode { get; set; }
    public DateTimeOffset TransactionDate { get; set; }
    public DateTimeOffset? DetailedTime { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Debit and credit are kept as two separate amounts rather than one signed value.
    /// </summary>
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal Balance { get; set; }
    public BankTransactionType? TransactionType { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? CounterpartyName { get; set; }
    public string? CounterpartyAccount { get; set; }
    public string? CounterpartyBank { get; set; }
    public string? RawData { get; set; }
    public int DisplayOrder { get; set; }
    public TransactionProcessStatus ProcessStatus { get; set; }
    public string? ProcessNote { get; set; }
}

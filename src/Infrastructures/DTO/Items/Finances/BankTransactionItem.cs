/*
 * Bank statement line on BaseItem<Guid>. It is tied to its account through BankAccountId and to
 * the upload that brought it in through ImportId and ImportRowNumber.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// A bank statement line as listed: amounts already formatted.
/// </summary>
public class BankTransactionItem : BaseItem<Guid>
{
    public int BankAccountId { get; set; }
    public string BankAccountName { get; set; }
    public string BankAccountNumber { get; set; }
    public string TransactionCode { get; set; }
    public DateTimeOffset TransactionDate { get; set; }
    public DateTimeOffset? DetailedTime { get; set; }
    /// <summary>
    /// Credit, debit and balance are strings, so these amounts cannot be summed without parsing.
    /// </summary>
    public string CreditAmount { get; set; }
    public string DebitAmount { get; set; }
    public string Balance { get; set; }
    public string Description { get; set; }
    public string ProcessStatus { get; set; }
    public string TransactionType { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? CounterpartyName { get; set; }
    public string? CounterpartyAccount { get; set; }
    public string? CounterpartyBank { get; set; }
    /// <summary>
    /// Nullable, so a line may belong to no upload, while ImportRowNumber is still a plain int.
    /// </summary>
    public Guid? ImportId { get; set; }
    public int ImportRowNumber { get; set; }
    public string? ProcessNote { get; set; }
}

using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A spending request: it goes through approval and, once paid, leaves the payer's wallet. IsSystem marks expenses that other modules create (System names which one).
/// </summary>
public class Expense : BaseEntityWithKey<Guid>
{
    public decimal Amount { get; set; }
    public int ExpenseCategoryId { get; set; }
    public ExpenseCategory ExpenseCategory { get; set; }
    public string Description { get; set; }
    public string Note { get; set; }
    public ExpenseStatus Status { get; set; }
    public ExpensePaymentMethod? PaymentMethod { get; set; }
    public int? ApprovedBy { get; set; }
    public string? RejectReason { get; set; }
    public DateTimeOffset? PaymentsDate { get; set; }
    public int? UserBankAccountId { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankAccountHolderName { get; set; }
    public string? BankCode { get; set; }
    public string? BankName { get; set; }
    public string? BankBranchName { get; set; }
    public int? DepositUserId { get; set; }
    public bool IsSystem { get; set; }
    public string? System { get; set; }
}

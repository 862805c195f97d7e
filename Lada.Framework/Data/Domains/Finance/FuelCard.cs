/*
 * Describes one company fuel card: card and bank details, credit limit and current debt, expiry,
 * statement day and grace days, status, the user responsible for it, and its transactions.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A company fuel card held by a responsible driver.
/// </summary>
public class FuelCard : BaseEntityWithKey<int>
{
    public string CardNumber { get; set; }
    public string? CardType { get; set; }
    public string? CardholderName { get; set; }
    public string? BankName { get; set; }
    /// <summary>
    /// CreditLimit is nullable while CurrentDebt is not, so a card can carry debt with no limit
    /// recorded.
    /// </summary>
    public decimal? CreditLimit { get; set; }
    public decimal CurrentDebt { get; set; }
    public DateTimeOffset? ExpiryDate { get; set; }
    public int? PaymentGraceDays { get; set; }
    public string? QrCode { get; set; }
    public FuelCardStatus Status { get; set; }
    public int? ResponsibleUserId { get; set; }
    public User ResponsibleUser { get; set; }
    public string? Notes { get; set; }
    public ICollection<FuelCardTransaction> FuelCardTransactions { get; set; }
    public int? StatementDay { get; set; }
}

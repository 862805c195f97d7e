using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// A bank account of a customer, for COD payouts.
/// </summary>
public class CustomerBankAccount : BaseEntityWithKey<int>
{
    public int CustomerId { get; set; }
    public string? AccountNumber { get; set; }
    public string? AccountHolderName { get; set; }
    public string? BankCode { get; set; }
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    public string? BranchAddress { get; set; }
    public string? Note { get; set; }
    /// <summary>The account COD money is paid to; one a customer.</summary>
    public bool IsDefault { get; set; }
    public virtual Customer? Customer { get; set; }
}

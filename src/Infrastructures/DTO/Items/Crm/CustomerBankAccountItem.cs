/*
 * List row for a customer's bank account, with the customer's name carried beside CustomerId and
 * every text field defaulting to empty rather than null.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

/// <summary>A bank account of a customer, as listed.</summary>
public class CustomerBankAccountItem
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountHolderName { get; set; } = string.Empty;
    public string BankCode { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string BranchAddress { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    /// <summary>
    /// IsDefault is a plain per-row flag; nothing in this type limits it to one account per
    /// customer.
    /// </summary>
    public bool IsDefault { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

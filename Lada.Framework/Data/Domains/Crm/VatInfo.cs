using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// VAT invoice details of a customer.
/// </summary>
public class VatInfo : BaseEntityWithKey<int>
{
    public int CustomerId { get; set; }
    public string? CompanyName { get; set; }
    public string? TaxCode { get; set; }
    public string? Address { get; set; }
    public string? InvoiceEmail { get; set; }
    public string? ContactName { get; set; }
    public string? ContactPhone { get; set; }
    public string? Note { get; set; }
    /// <summary>The details put on invoices unless another is chosen; one a customer.</summary>
    public bool IsDefault { get; set; }
    public virtual Customer? Customer { get; set; }
}

using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A VAT invoice synchronised from the tax authority's register (its status, direction and check result keep the register's codes).
/// </summary>
public class VatInvoice : BaseEntityWithKey<int>
{
    public string InvoiceNumber { get; set; }
    public DateTimeOffset IssueDate { get; set; }
    public string? SellerTaxCode { get; set; }
    public string? SellerName { get; set; }
    public string? BuyerTaxCode { get; set; }
    public string? BuyerName { get; set; }
    public int Status { get; set; }
    public int InvoiceDirection { get; set; }
    public int InvoiceCheckResult { get; set; }
    public int TemplateCode { get; set; }
    public string? InvoiceSymbol { get; set; }
    public decimal AmountBeforeTax { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public string? Currency { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset SyncTime { get; set; }
}

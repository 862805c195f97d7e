using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;

/// <summary>
/// A VAT invoice as the register sync stores it (status, direction and check result keep the
/// register's codes).
/// </summary>
public class VatInvoiceModel : BaseModel<int>
{
    public int TemplateCode { get; set; }
    public string? InvoiceSymbol { get; set; }
    public string InvoiceNumber { get; set; }
    public DateTimeOffset IssueDate { get; set; }
    public string? SellerTaxCode { get; set; }
    public string? SellerName { get; set; }
    public string? BuyerTaxCode { get; set; }
    public string? BuyerName { get; set; }
    public decimal AmountBeforeTax { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public string? Currency { get; set; }
    public int Status { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset SyncTime { get; set; }
    public int InvoiceDirection { get; set; }
    public int InvoiceCheckResult { get; set; }
}

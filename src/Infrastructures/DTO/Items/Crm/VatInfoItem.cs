/*
 * List row for a customer's VAT invoice details, with the customer's name carried beside
 * CustomerId and every text field defaulting to empty rather than null.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

/// <summary>VAT invoice details of a customer, as listed.</summary>
public class VatInfoItem
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string TaxCode { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string InvoiceEmail { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public string ContactPhone { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    /// <summary>
    /// Unlike the strings, both times are nullable and default to null.
    /// </summary>
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

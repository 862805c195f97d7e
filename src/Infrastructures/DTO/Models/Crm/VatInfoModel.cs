/*
 * Edit model linking a company name, tax code, address and invoice contact to one customer by
 * CustomerId.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

/// <summary>VAT invoice details of a customer, as edited.</summary>
public class VatInfoModel : Lada.Framework.DTO.BaseModel<int>
{
    public int CustomerId { get; set; }
    public string CompanyName { get; set; }
    public string TaxCode { get; set; }
    public string Address { get; set; }
    public string InvoiceEmail { get; set; }
    public string ContactName { get; set; }
    public string ContactPhone { get; set; }
    public string Note { get; set; }
    /// <summary>
    /// Marks which record is the customer's default.
    /// </summary>
    public bool IsDefault { get; set; }
}

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Status of a tax invoice.
/// </summary>
public enum TaxInvoiceStatus
{
    NotIssued = 0,
    Draft = 1,
    Issued = 2,
}

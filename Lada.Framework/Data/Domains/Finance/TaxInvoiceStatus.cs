namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// Status of a tax invoice; the status screen sends Draft as 2 and Issued as 3.
/// </summary>
public enum TaxInvoiceStatus
{
    NotIssued = 0,
    Draft = 2,
    Issued = 3,
}

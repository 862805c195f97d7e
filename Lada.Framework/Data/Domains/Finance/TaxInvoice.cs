using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// The tax invoice issued for a customer reconciliation slip.
/// </summary>
public class TaxInvoice : BaseEntityWithKey<int>
{
    public TaxInvoiceStatus Status { get; set; }
}

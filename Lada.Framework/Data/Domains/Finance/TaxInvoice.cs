using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Medias;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// The tax invoice issued for a customer reconciliation slip: amounts before and with VAT, the
/// buyer's VAT info, the number and date once issued, and the issued PDF as a media file.
/// </summary>
public class TaxInvoice : BaseEntityWithKey<int>
{
    public int CustomerReconciliationSlipId { get; set; }
    public CustomerReconciliationSlip? CustomerReconciliationSlip { get; set; }
    public int VatInfoId { get; set; }
    public VatInfo? VatInfo { get; set; }
    public TaxInvoiceStatus Status { get; set; }
    public string? InvoiceNumber { get; set; }
    public DateTimeOffset? InvoiceDate { get; set; }
    /// <summary>Amount before VAT.</summary>
    public decimal TotalAmount { get; set; }
    /// <summary>VAT rate in percent (10 = 10%).</summary>
    public decimal VatRate { get; set; }
    public decimal VatAmount { get; set; }
    public decimal TotalAmountIncludingVat { get; set; }
    public string? Note { get; set; }
    public Guid? MediaId { get; set; }
    public Media? Media { get; set; }
}

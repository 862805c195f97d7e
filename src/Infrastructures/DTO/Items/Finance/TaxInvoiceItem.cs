/*
 * Tax invoice issued against a customer reconciliation slip, carrying the buyer's tax details, the
 * amounts and the status as plain settable values. The amount fields are filled independently and
 * nothing here recomputes them, so whoever fills the object must keep VatAmount and
 * TotalAmountIncludingVat consistent with TotalAmount and VatRate.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

public class TaxInvoiceItem : BaseItem<int>
{
    public int CustomerReconciliationSlipId { get; set; }
    public string ReconciliationSlipCode { get; set; } = string.Empty;
    public int VatInfoId { get; set; }
    public string TaxCode { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string InvoiceEmail { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTimeOffset? InvoiceDate { get; set; }
    /// <summary>
    /// Status is a raw number and StatusName is separate text. Setting one does not update the
    /// other.
    /// </summary>
    public int Status { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal TotalAmountIncludingVat { get; set; }
    public decimal VatRate { get; set; }
    public string PdfUrl { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// These permission flags only travel to the caller. Nothing in this type enforces them.
    /// </summary>
    public bool CanUpdate { get; set; }
    public bool CanDelete { get; set; }
}

using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// One run of the VAT invoice synchronisation: the range and direction pulled, who started it
/// (none for the scheduled run) and what it wrote.
/// </summary>
public class VatInvoiceSyncLog : BaseEntityWithKey<int>
{
    /// <summary>"Manual" or "Auto".</summary>
    public string SyncType { get; set; } = "Manual";
    /// <summary>1 = bán ra (output), 2 = mua vào (input).</summary>
    public int InvoiceDirection { get; set; }
    public DateTimeOffset FromDate { get; set; }
    public DateTimeOffset ToDate { get; set; }
    public int? UserId { get; set; }
    /// <summary>"Success" or "Failed".</summary>
    public string Status { get; set; } = "Success";
    public int InsertedCount { get; set; }
    public int UpdatedCount { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset SyncTime { get; set; }
}

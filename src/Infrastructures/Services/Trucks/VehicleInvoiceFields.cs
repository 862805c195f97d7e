namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Fields <see cref="VehicleInvoiceFieldParser"/> found in the text of a repair invoice. The
/// *Text members keep the raw text a value was read from, the *Label members the label beside it.
/// </summary>
public class VehicleInvoiceFields
{
    public decimal? TotalAmount { get; set; }
    public string? TotalAmountText { get; set; }
    public string? TotalAmountLabel { get; set; }
    public VehicleInvoiceAmountKind TotalAmountKind { get; set; }
    public List<VehicleInvoiceAmountLine> AmountLines { get; set; } = new();

    public DateTime? InvoiceDate { get; set; }
    public string? InvoiceDateText { get; set; }
    public string? InvoiceDateLabel { get; set; }
    public bool InvoiceDateHasTime { get; set; }

    public DateTime? CompletionDate { get; set; }
    public string? CompletionDateText { get; set; }
    public string? CompletionDateLabel { get; set; }
    public bool CompletionDateHasTime { get; set; }

    /// <summary>The main plate, normalised (see <see cref="VehicleInvoiceFieldParser.NormalizePlate"/>).</summary>
    public string? LicensePlate { get; set; }
    public string? LicensePlateText { get; set; }
    /// <summary>Every distinct plate found, normalised, the main one first.</summary>
    public List<string> LicensePlates { get; set; } = new();

    public List<string> Warnings { get; set; } = new();

    public bool HasAnyField => TotalAmount.HasValue || InvoiceDate.HasValue || CompletionDate.HasValue || LicensePlate != null;
}

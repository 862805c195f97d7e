namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>One labelled amount read from an invoice: its kind, the label text, value and raw text.</summary>
public class VehicleInvoiceAmountLine
{
    public VehicleInvoiceAmountKind Kind { get; set; }
    public string Label { get; set; } = string.Empty;
    public decimal Value { get; set; }
    public string ValueText { get; set; } = string.Empty;
}

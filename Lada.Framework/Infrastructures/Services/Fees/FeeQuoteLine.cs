namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// One line of a quote. A skipped line was computed but not charged; an informational line only
/// explains another one and is not added to the total.
/// </summary>
public class FeeQuoteLine
{
    public FeeLineType FeeType { get; set; }
    public decimal Amount { get; set; }
    public string? Basis { get; set; }
    public bool IsSkipped { get; set; }
    public bool IsInformational { get; set; }
}

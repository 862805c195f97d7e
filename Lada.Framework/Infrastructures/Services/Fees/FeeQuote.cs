using Lada.Framework.DTO;

namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// The result of quoting one request: the route chosen, the chargeable weight and the fee lines.
/// All amounts include VAT, as the price lists do.
/// </summary>
public class FeeQuote : BaseResult
{
    public int? RouteId { get; set; }
    public string? RouteName { get; set; }
    /// <summary>Distance between the two wards in metres.</summary>
    public int Distance { get; set; }
    public decimal ChargeWeight { get; set; }
    public decimal VatRate { get; set; }
    public List<FeeQuoteLine> Lines { get; set; } = new();

    /// <summary>Sum of the charged lines of a type.</summary>
    public decimal Sum(params FeeLineType[] types)
        => Lines.Where(l => !l.IsSkipped && !l.IsInformational && types.Contains(l.FeeType)).Sum(l => l.Amount);

    /// <summary>Route fee of the chargeable weight.</summary>
    public decimal RouteFee => Sum(FeeLineType.RouteFee);
    public decimal AreaSurcharge => Sum(FeeLineType.Surcharge, FeeLineType.SurchargeWard, FeeLineType.PickupSurcharge, FeeLineType.DeliverySurcharge);
    public decimal CodFee => Sum(FeeLineType.CodFee);
    public decimal Total => Lines.Where(l => !l.IsSkipped && !l.IsInformational)
        .Sum(l => l.FeeType == FeeLineType.Discount ? -l.Amount : l.Amount);
}

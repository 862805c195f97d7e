namespace Lada.Framework.Infrastructures.Services.Fees;

public static class FeeQuoteExtensions
{
    /// <summary>
    /// The quote as the fee-check answer. VAT is taken out of the total (prices include it):
    /// before VAT = total ÷ (1 + VatRate), rounded to whole đồng.
    /// </summary>
    public static CheckFeeResult ToCheckFeeResult(this FeeQuote quote)
    {
        var total = quote.Total;
        var before = FeeQuoteMapper.ExcludeVat(total, quote.VatRate);
        return new CheckFeeResult
        {
            Result = quote.Result,
            Message = quote.Message,
            RouteId = quote.RouteId,
            RouteName = quote.RouteName,
            DistanceKm = Math.Round(quote.Distance / 1000m, 1),
            ChargeWeight = quote.ChargeWeight,
            Fee = quote.RouteFee,
            AreaSurcharge = quote.AreaSurcharge,
            CodFee = quote.CodFee,
            VatFee = total - before,
            TotalFeeBeforeVat = before,
            TotalFee = total,
            Lines = quote.Lines,
        };
    }
}

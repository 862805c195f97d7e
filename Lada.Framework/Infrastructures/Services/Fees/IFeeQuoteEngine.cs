namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// Quotes the carriage of a request from the route price lists.
/// </summary>
public interface IFeeQuoteEngine
{
    Task<FeeQuote> QuoteAsync(OrderFeeCalculationRequest request);
}


/*
 * Reads all the price tables analytics needs in one call.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsPriceTableReader
{
    Task<AnalyticsPriceTables> ReadAsync(CancellationToken cancellationToken);
}

/*
 * Declares odometer lookup for one truck or for many, optionally as of a given moment.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckOdoService
    {
        Task<TruckOdoInfo> GetCurrentOdoAsync(int truckId, DateTimeOffset? asOf = null);
        /// <summary>
        /// The batch overload returns a dictionary with int keys, so many trucks are answered in
        /// one call.
        /// </summary>
        Task<Dictionary<int, TruckOdoInfo>> GetCurrentOdoAsync(IEnumerable<int> truckIds, DateTimeOffset? asOf = null);
    }
}

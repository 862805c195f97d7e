/*
 * Resolves coordinates for IAddressCoord addresses. It prefers coordinates already on the address
 * and otherwise borrows those of the address's ward or district location. Callers collect ids with
 * CollectCoordLocationIds, load those locations, build a dictionary with BuildCoordLookup and then
 * call FillAddressCoord for each address. A second overload searches a Location list directly.
 * FillAddressCoord writes Lat, Long and CoordSource back onto the address in place.
 */
using Lada.Framework.Data.Domains.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;

namespace Soldevel.BackEnd.Infrastructures.Helpers;

/// <summary>
/// Helpers for coordinate-first order address carriers.
/// </summary>
public static class OrderCoordHelper
{
    /// <summary>
    /// Collects distinct location ids for Location-level coordinate lookup
    /// (WardId when &gt; 0, otherwise DistrictId).
    /// </summary>
    public static List<int> CollectCoordLocationIds(IEnumerable<IAddressCoord>? addresses)
    {
        if (addresses == null) return new List<int>();
        // The ward id is used when positive, otherwise the district id, and non-positive results
        // are dropped. For example, addresses (ward 5, district 2), (0, 2), (0, 2) and (0, 0) give
        // [5, 2].
        return addresses
            .Where(a => a != null)
            .Select(a => a.WardId > 0 ? a.WardId : a.DistrictId)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Immutable lat/long pair.
    /// </summary>
    public readonly record struct LocationCoord(double Lat, double Long);

    /// <summary>
    /// Builds an in-memory lookup keyed by location id from Location entities.
    /// </summary>
    public static Dictionary<int, LocationCoord> BuildCoordLookup(IEnumerable<Location>? locations)
    {
        var dict = new Dictionary<int, LocationCoord>();
        if (locations == null) return dict;

        foreach (var location in locations)
        {
            // Ids that are not positive can never be looked up by FillAddressCoord, so they are
            // skipped. When an id repeats, the last location seen is kept.
            if (location is null || location.Id <= 0) continue;
            // Locations at (0, 0) are still stored here; FillAddressCoord rejects them when it
            // looks them up.
            dict[location.Id] = new LocationCoord(location.Lat, location.Long);
        }

        return dict;
    }

    /// <summary>
    /// DTO-projection overload.
    /// </summary>
    public static Dictionary<int, LocationCoord> BuildCoordLookup(IEnumerable<LocationItem>? locations)
    {
        var dict = new Dictionary<int, LocationCoord>();
        if (locations == null) return dict;

        foreach (var location in locations)
        {
            if (location is null || location.Id <= 0) continue;
            dict[location.Id] = new LocationCoord(location.Lat, location.Long);
        }

        return dict;
    }

    /// <summary>
    /// Resolves an address carrier's coordinates.
    /// Tie-breaker: when BOTH Lat == 0 AND Long == 0 → treated as "unset".
    /// Sets <see cref="IAddressCoord.CoordSource"/>: 1 = Inline, 2 = Location, 0 = None.
    /// </summary>
    public static void FillAddressCoord(
        IAddressCoord? address,
        IReadOnlyDictionary<int, LocationCoord>? coordLookup)
    {
        if (address == null) return;

        // 1. Inline coords present
        if (address.Lat is { } inlineLat && address.Long is { } inlineLng &&
            !(inlineLat == 0 && inlineLng == 0))
        {
            // This is reached only when both Lat and Long have values that are not both zero, so
            // (0, 106.7) still counts as inline. The inline values are kept untouched. An address
            // with only one of the two set falls through to the next step.
            address.CoordSource = 1;
            return;
        }

        // 2. Location fallback (WardId preferred)
        var locationId = address.WardId > 0 ? address.WardId : address.DistrictId;
        // Only the chosen id is tried. With WardId 7 and DistrictId 3, a lookup that holds only 3
        // does not help, and the address ends with CoordSource 0.
        if (locationId > 0 && coordLookup != null &&
            coordLookup.TryGetValue(locationId, out var locationCoord) &&
            !(locationCoord.Lat == 0 && locationCoord.Long == 0))
        {
            address.Lat = locationCoord.Lat;
            address.Long = locationCoord.Long;
            address.CoordSource = 2;
            return;
        }

        // 3. Empty
        address.Lat = null;
        // This step also clears partial or (0, 0) inline values, so after any call Lat and Long
        // are either both set or both null.
        address.Long = null;
        address.CoordSource = 0;
    }

    /// <summary>
    /// Entity-set overload for callers that have the full Location entity list.
    /// </summary>
    public static void FillAddressCoord(
        IAddressCoord? address,
        List<Location>? coordLocations)
    {
        if (address == null) return;

        if (address.Lat is { } inlineLat && address.Long is { } inlineLng &&
            !(inlineLat == 0 && inlineLng == 0))
        {
            address.CoordSource = 1;
            return;
        }

        var locationId = address.WardId > 0 ? address.WardId : address.DistrictId;
        if (locationId > 0 && coordLocations != null)
        {
            // The list is searched linearly on every call, and the first location with a matching
            // id is used, whereas the dictionary overload keeps the last one.
            var location = coordLocations.FirstOrDefault(l => l.Id == locationId);
            if (location is { } && !(location.Lat == 0 && location.Long == 0))
            {
                address.Lat = location.Lat;
                address.Long = location.Long;
                address.CoordSource = 2;
                return;
            }
        }

        address.Lat = null;
        address.Long = null;
        address.CoordSource = 0;
    }
}

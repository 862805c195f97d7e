/*
 * Returns each truck's latest odometer reading, with the time it was recorded and its source, for
 * one or many truck IDs. The batch overload does the work, and the single-ID overload calls it. It
 * queries refills with an odometer, truck activities with an odometer, and the truck row's
 * LastRefillOdo, then keeps the newest of the first two per truck and uses the third only when
 * neither exists. The age is measured against asOf, which defaults to now; asOf plays no part in
 * which records are chosen.
 */
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public class TruckOdoService : ITruckOdoService
{
	private readonly IRepository<FuelRefill> _fuelRefillRepository;
	private readonly IRepository<TruckActivity> _truckActivityRepository;
	private readonly IRepository<Truck> _truckRepository;

	public TruckOdoService(
		IRepository<FuelRefill> fuelRefillRepository,
		IRepository<TruckActivity> truckActivityRepository,
		IRepository<Truck> truckRepository)
	{
		_fuelRefillRepository = fuelRefillRepository;
		_truckActivityRepository = truckActivityRepository;
		_truckRepository = truckRepository;
	}

	public async Task<TruckOdoInfo> GetCurrentOdoAsync(int truckId, DateTimeOffset? asOf = null)
	{
		var map = await GetCurrentOdoAsync(new[] { truckId }, asOf);
		// An ID of zero or below is filtered out by the batch method, so it comes back as a
		// default TruckOdoInfo rather than missing.
		return map.TryGetValue(truckId, out var info) ? info : new TruckOdoInfo();
	}

	public async Task<Dictionary<int, TruckOdoInfo>> GetCurrentOdoAsync(
		IEnumerable<int> truckIds, DateTimeOffset? asOf = null)
	{
		// Duplicates and non-positive IDs are dropped, and null input yields an empty dictionary
		// before any query runs.
		var ids = truckIds?.Distinct().Where(x => x > 0).ToList();
		var result = new Dictionary<int, TruckOdoInfo>();
		if (ids == null || ids.Count == 0) return result;

		var at = asOf ?? DateTimeOffset.Now;

		// ---- 1. Lấy refill mới nhất đã có currentOdo cho từng xe ----
		var refills = await _fuelRefillRepository.Query()
		                                         .Where(x => ids.Contains(x.TruckId)
		                                                     && x.CurrentOdo > 0
		                                                     && (int)x.Status != 2)
		                                         .Select(x => new { x.TruckId, x.CurrentOdo, x.RefillTime, x.Id })
		                                         .ToListAsync();

		// Every matching refill is loaded, then grouped in memory; per truck the latest RefillTime
		// wins and equal times fall back to the higher Id.
		var lastRefillByTruck = refills
		                        .GroupBy(x => x.TruckId)
		                        .ToDictionary(
		                                      g => g.Key,
		                                      g => g.OrderByDescending(x => x.RefillTime)
		                                            .ThenByDescending(x => x.Id)
		                                            .First());

		// ---- 2. Lấy đơn vận chuyển mới nhất đã có CurrentOdo cho từng xe ----
		var trucks = await _truckActivityRepository.Query()
		                                           .Where(x => ids.Contains(x.TruckId)
		                                                       && x.CurrentOdo != null
		                                                       && x.CurrentOdo.Value > 0)
		                                           .Select(x => new
		                                            {
			                                            x.TruckId, x.CurrentOdo, x.CreatedTime, x.Id,
		                                            })
		                                           .ToListAsync();

		// Same selection as for refills, using CreatedTime and then Id.
		var lastTruckByTruck = trucks
		                       .GroupBy(x => x.TruckId)
		                       .ToDictionary(
		                                     g => g.Key,
		                                     g => g.OrderByDescending(x => x.CreatedTime)
		                                           .ThenByDescending(x => x.Id)
		                                           .First());

		// ---- 3. Fallback: LastRefillOdo trên bản ghi Truck (quy ước hiện có) ----
		var truckEntities = await _truckRepository.Query()
		                                          .Where(x => ids.Contains(x.Id))
		                                          .Select(x => new { x.Id, x.LastRefillOdo })
		                                          .ToListAsync();
		var fallbackOdoByTruck = truckEntities
		                         .ToDictionary(x => x.Id, x => x.LastRefillOdo);

		foreach (var truckId in ids)
		{
			var info = new TruckOdoInfo();

			// A missing key leaves the variable null, which the branches below treat as "no record
			// from this source".
			lastRefillByTruck.TryGetValue(truckId, out var refill);
			lastTruckByTruck.TryGetValue(truckId, out var truck);

			// So sánh thời điểm giữa 2 nguồn, lấy cái mới hơn
			DateTimeOffset? refillTime = refill?.RefillTime;
			DateTimeOffset? truckTime = truck?.CreatedTime;

			// On equal timestamps the refill is preferred, since the comparison is >=.
			if (refill != null && (!truckTime.HasValue || (refillTime >= truckTime)))
			{
				info.Odo = refill.CurrentOdo;
				info.RecordedAt = refill.RefillTime;
				info.Source = nameof(FuelRefill);
			}
			else if (truck != null)
			{
				info.Odo = truck.CurrentOdo;
				info.RecordedAt = truck.CreatedTime;
				info.Source = nameof(TruckActivity);
			}
			else if (fallbackOdoByTruck.TryGetValue(truckId, out var lastOdo) && lastOdo is > 0)
			{
				// Reached only when neither source has a row; RecordedAt stays null, so AgeInDays
				// is left at its default.
				info.Odo = lastOdo.Value;
				info.RecordedAt = null;
				info.Source = "LastRefillOdo";
			}

			if (info.RecordedAt.HasValue)
			{
				// Whole days are counted by flooring, so a reading 2.9 days before the reference
				// time gives 2; a reading after the reference time would go negative and is
				// clamped to 0.
				var days = (int)Math.Floor((at - info.RecordedAt.Value).TotalDays);
				info.AgeInDays = days < 0 ? 0 : days;
			}

			result[truckId] = info;
		}

		return result;
	}
}

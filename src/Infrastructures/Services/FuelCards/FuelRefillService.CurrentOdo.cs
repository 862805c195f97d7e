using AutoMapper;
using AutoMapper.QueryableExtensions;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public partial class FuelRefillService : IFuelRefillService
{
    
    /// <summary>
    /// Lấy ODO của refill hiện tại cho xe (đã xác nhận hoặc chưa xác nhận)
    /// </summary>
    public async Task<int> GetCurrentOdoOfTruckAsync(int truckId, int excludeRefillId, DateTimeOffset refillTime)
    {
        // Lấy ODO của refill hiện tại cho xe (đã xác nhận hoặc chưa xác nhận)
        var lastRefill = await _fuelRefillRepository.Query()
            .Where(x => x.TruckId == truckId && !x.IsDeleted && x.Status != FuelRefillStatus.Rejected // Lấy cả đã xác nhận và chưa xác nhận
                       && x.Id != excludeRefillId // Loại trừ chính refill đang xét
                       && (x.RefillTime < refillTime || (x.RefillTime == refillTime && x.Id < excludeRefillId)))
            .OrderByDescending(x => x.RefillTime)
            .ThenByDescending(x => x.Id)
            .Select(x => new
            {
                x.CurrentOdo,
            })
            .FirstOrDefaultAsync();

        // The refill query orders by RefillTime then Id, both descending, so among refills at the
        // same time the highest Id below excludeRefillId wins. Refills sharing the edited refill's
        // time count as earlier only when their Id is smaller.
        if (lastRefill != null)
        {
            // Status 2 is filtered out, so this reading may come from a confirmed or unconfirmed
            // refill.
            return lastRefill.CurrentOdo;
        }

        // Nếu không có refill, fallback về TruckActivity
        var lastActivity = await _truckActivityRepository.Query()
            .Where(a => a.TruckId == truckId && !a.IsDeleted && a.ActionType == ActionType.Received
                       && a.CurrentOdo != null && a.CreatedTime <= refillTime)
            .OrderByDescending(a => a.CreatedTime)
            .ThenByDescending(a => a.Id)
            .Select(a => a.CurrentOdo)
            .FirstOrDefaultAsync();
        
        // Activities at exactly refillTime are included (<=), unlike refills. With no refill and
        // no ActionType 1 activity having a reading, the result is 0.
        return lastActivity ?? 0;
    }
}

/*
 * Reads fuel refill records that are not soft-deleted, eager-loading the truck, driver, fuel card
 * and media of each, and maps entities to FuelRefillItem through ToItem or ToItems. There are
 * three lookups: one record by id, and lists by truck or by driver with the newest refill first.
 * The driver search starts from the same base query and adds optional date-range and keyword
 * filters from a dynamic predicate object. It then pages the results and works on the returned
 * page only. It clamps each unit price to configured quota bounds to compute income, and turns
 * stored media paths into URLs.
 */
using System.Linq.Expressions;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

/// <summary>
/// 加油服務實作
/// </summary>
public partial class FuelRefillService : IFuelRefillService
{
    /// <summary>
    /// 依 ID 查詢單筆加油紀錄
    /// </summary>
    /// <param name="id">加油 ID</param>
    /// <returns>加油項目或 null</returns>
    public async Task<FuelRefillItem?> GetByIdAsync(int id)
    {
        //  查詢加油資料
        var fuelRefill = await _fuelRefillRepository.Query()
            .Include(x => x.Truck)
            .Include(x => x.Driver)
            .Include(x => x.FuelCard)
            .Include(x => x.FuelRefillMedias).ThenInclude(m => m.Media)
            .Where(x => x.Id == id && !x.IsDeleted)
            .FirstOrDefaultAsync();

        // A missing id and a soft-deleted row both give null.
        return fuelRefill?.ToItem();
    }

    /// <summary>
    /// 依車輛 ID 查詢加油紀錄
    /// </summary>
    /// <param name="truckId">車輛 ID</param>
    /// <returns>加油項目列表</returns>
    public async Task<List<FuelRefillItem>> GetByTruckAsync(int truckId)
    {
        //  查詢該車輛的加油紀錄
        var fuelRefills = await _fuelRefillRepository.Query()
            .Include(x => x.Truck)
            .Include(x => x.Driver)
            .Include(x => x.FuelCard)
            .Include(x => x.FuelRefillMedias).ThenInclude(m => m.Media)
            .Where(x => x.TruckId == truckId && !x.IsDeleted)
            .OrderByDescending(x => x.RefillTime)
            .ToListAsync();

        // The sort by refill time runs in the database query, so the list is already newest first
        // when it is mapped.
        return fuelRefills.ToItems();
    }

    /// <summary>
    /// 依司機 ID 查詢加油紀錄
    /// </summary>
    /// <param name="driverId">司機 ID</param>
    /// <returns>加油項目列表</returns>
    public async Task<List<FuelRefillItem>> GetByDriverAsync(int driverId)
    {
        //  查詢該司機的加油紀錄
        var fuelRefills = await _fuelRefillRepository.Query()
            .Include(x => x.Truck)
            .Include(x => x.Driver)
            .Include(x => x.FuelCard)
            .Include(x => x.FuelRefillMedias).ThenInclude(m => m.Media)
            .Where(x => x.DriverId == driverId && !x.IsDeleted)
            .OrderByDescending(x => x.RefillTime)
            .ToListAsync();

        return fuelRefills.ToItems();
    }

    /// <summary>
    /// 依司機 ID 搜尋加油紀錄（SmartTable 分頁）
    /// </summary>
    /// <param name="driverId">司機 ID</param>
    /// <param name="param">SmartTable 參數（含分頁、篩選、排序）</param>
    /// <returns>SmartTable 封裝的加油紀錄結果</returns>
    public async Task<SmartTableResult<FuelRefillItem>> SearchByDriverAsync(int driverId, SmartTableParam param)
    {
        //  預設參數
        param ??= new SmartTableParam();

        //  以司機 ID 為基本條件查詢
        var query = _fuelRefillRepository.Query()
            .Include(x => x.Truck)
            .Include(x => x.Driver)
            .Include(x => x.FuelCard)
            .Include(x => x.FuelRefillMedias).ThenInclude(m => m.Media)
            .Where(x => x.DriverId == driverId && !x.IsDeleted);

        //  處理篩選條件
        if (param.Search?.PredicateObject != null)
        {
            // The filter is dynamic, so its fields are found at runtime. The date filter applies
            // only when both ends of the range are given.
            dynamic filter = param.Search.PredicateObject;

            //  依加油時間區間篩選
            if (filter.RefillStart != null && filter.RefillEnd != null)
            {
                //  轉為本地時間後取當日起訖
                var startParam = DateTimeHelper.StartOfDay(((DateTimeOffset)filter.RefillStart).ToLocalTime());
                // Both offsets are converted to server local time before the day bounds are taken,
                // so the calendar day is judged in the server's zone.
                var endParam = DateTimeHelper.EndOfDay(((DateTimeOffset)filter.RefillEnd).ToLocalTime());
                // The bounds are held in typed locals because an expression tree cannot contain
                // dynamic operations.
                query = query.Where(x => x.RefillTime >= startParam && x.RefillTime <= endParam);
            }

            //  依車牌或加油站名稱關鍵字搜尋
            if (filter.Keyword != null)
            {
                // The keyword is lowercased and trimmed once here. A keyword of only whitespace
                // becomes empty and is skipped below.
                string keyword = filter.Keyword.ToString().ToLower().Trim();
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Both sides are lowercased, and a substring match on either the license plate
                    // or the station name keeps the row.
                    query = query.Where(x => x.Truck.LicensePlate.ToLower().Contains(keyword)
                        || x.StationName.ToLower().Contains(keyword));
                }
            }
        }

        //  強制依加油時間遞減排序
        param.Sort = new Sort
        {
            Predicate = nameof(Lada.Framework.Data.Domains.Trucks.FuelRefill.RefillTime),
            Reverse = true
        };

        //  依分頁參數執行 SmartTable 查詢
        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

        //  額外計算調整後請款單價 (ClampedQuotaUnitPrice) 與補貼額 (FuelIncomeAmount)
        if (result.Items != null && result.Items.Any())
        {
            // Config is read only when the page has items, so an empty page makes no config
            // lookups.
            var minPriceStr = await _appConfigService.GetConfigValueAsync("FuelRefill.MinQuotaUnitPrice");
            var maxPriceStr = await _appConfigService.GetConfigValueAsync("FuelRefill.MaxQuotaUnitPrice");

            // When parsing fails, the value is left at 0, and the next lines replace it with a
            // default.
            decimal.TryParse(minPriceStr, out var minQuotaPrice);
            decimal.TryParse(maxPriceStr, out var maxQuotaPrice);

            // Bounds that are missing, unparsable, zero or negative fall back to 16000 and 18000.
            // For example, with a unit price of 15500 and 2.5 difference liters, the clamped price
            // is 16000 and the income is 40000. Math.Clamp throws if the configured minimum
            // exceeds the maximum.
            if (minQuotaPrice <= 0) minQuotaPrice = 16000m;
            if (maxQuotaPrice <= 0) maxQuotaPrice = 18000m;

            //  針對每一筆回傳項目依區間上下界進行 Clamp 計算
            foreach (var item in result.Items)
            {
                //  單價 Clamp
                item.ClampedQuotaUnitPrice = Math.Clamp(item.UnitPrice, minQuotaPrice, maxQuotaPrice);
                //  補貼 = 差異公升數 × 夾合後單價
                item.FuelIncomeAmount = item.DifferenceLiters * item.ClampedQuotaUnitPrice;
            }
        }

        //  將媒體路徑解析為可存取的網址
        if (result.Items != null)
        {
            // Only the current page's items are rewritten, after mapping.
            foreach (var item in result.Items)
            {
                if (item.MediaItems != null)
                {
                    foreach (var media in item.MediaItems)
                    {
                        // Null or empty paths are left as they are.
                        if (!string.IsNullOrEmpty(media.MediaUrl))
                        {
                            // Each path is resolved by its own awaited call, one after another.
                            media.MediaUrl = await _unifiedMediaService.GetUrlBySystemPathAsync(media.MediaUrl);
                        }
                    }
                }
            }
        }

        // The result carries the items changed in place above.
        return result;
    }
}

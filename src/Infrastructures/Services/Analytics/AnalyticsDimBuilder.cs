/*
 * Rebuilds the analytics dimension tables for agencies, locations, goods categories, vehicles,
 * public prices, routes and fee configs from the operational tables. BuildAsync first reads every
 * source set with no-tracking queries into memory, then, in one transaction, empties the seven
 * dimension tables and inserts the freshly built rows. Each run is bracketed by
 * AnalyticsLoadRunRecorder start and finish calls, marked success with row counts or failed with
 * the exception text. Helpers walk parent links in memory with bounded loops, turn payload,
 * distance and weight figures into kilogram or kilometre fields, and Clip trims text to column
 * widths.
 */
using System.Diagnostics;
using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Route = Lada.Framework.Data.Domains.Finance.Quotations.Route;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Full-refresh builder: each run replaces the entire content of the dimension tables rather than
/// merging into them.
/// </summary>
public sealed class AnalyticsDimBuilder : IAnalyticsDimBuilder
{
    /// <summary>
    /// One context does everything: source reads, bulk deletes, inserts and run recording. Because
    /// it is shared, the builder steps must stay sequential.
    /// </summary>
    private readonly LadaDbContext _context;
    /// <summary>
    /// Used only for vehicles, whose dimension row stores the hasher's code instead of the truck
    /// Id.
    /// </summary>
    private readonly IAnalyticsCodeHasher _hasher;
    private readonly ILogger<AnalyticsDimBuilder> _logger;

    public AnalyticsDimBuilder(LadaDbContext context, IAnalyticsCodeHasher hasher, ILogger<AnalyticsDimBuilder> logger)
    {
        _context = context;
        _hasher = hasher;
        _logger = logger;
    }

    /// <summary>
    /// Returns per-table counts and elapsed time. On any exception it records the run as failed and
    /// rethrows, so callers still see the error.
    /// </summary>
    public async Task<AnalyticsDimLoadResult> BuildAsync(CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // The run is registered before any work starts, so a failure in any later step can still
        // be recorded against this run id.
        var runId = await AnalyticsLoadRunRecorder.StartAsync(_context, "danh_muc", cancellationToken);

        try
        {
            // All seven builders read and map their data before the transaction opens, so the
            // transaction covers only the deletes and inserts. They are awaited one after another
            // because they share one DbContext.
            var agencies = await BuildAgenciesAsync(cancellationToken);
            var locations = await BuildLocationsAsync(cancellationToken);
            var goods = await BuildGoodsCategoriesAsync(cancellationToken);
            var vehicles = await BuildVehiclesAsync(cancellationToken);
            var routes = await BuildRoutesAsync(cancellationToken);
            var prices = await BuildPublicPricesAsync(cancellationToken);
            var fees = await BuildFeeConfigsAsync(cancellationToken);

            // Deletes and inserts share this transaction. If anything throws before CommitAsync,
            // disposing the uncommitted transaction rolls back the deletes, and the previous
            // dimension rows stay in place.
            await using (IDbContextTransaction transaction = await _context.Database.BeginTransactionAsync(cancellationToken))
            {
                // ExecuteDeleteAsync sends a set-based DELETE straight to the database inside the
                // open transaction. It bypasses the change tracker, so nothing needs to be loaded
                // first.
                await _context.AnalyticsDimAgencies.ExecuteDeleteAsync(cancellationToken);
                await _context.AnalyticsDimLocations.ExecuteDeleteAsync(cancellationToken);
                await _context.AnalyticsDimGoodsCategories.ExecuteDeleteAsync(cancellationToken);
                await _context.AnalyticsDimVehicles.ExecuteDeleteAsync(cancellationToken);
                await _context.AnalyticsDimRoutes.ExecuteDeleteAsync(cancellationToken);
                await _context.AnalyticsDimPrices.ExecuteDeleteAsync(cancellationToken);
                await _context.AnalyticsDimFeeConfigs.ExecuteDeleteAsync(cancellationToken);

                // AddRange only marks the rows as Added. Nothing reaches the database until
                // SaveChangesAsync runs below.
                _context.AnalyticsDimAgencies.AddRange(agencies);
                _context.AnalyticsDimLocations.AddRange(locations);
                _context.AnalyticsDimGoodsCategories.AddRange(goods);
                _context.AnalyticsDimVehicles.AddRange(vehicles);
                _context.AnalyticsDimRoutes.AddRange(routes);
                _context.AnalyticsDimPrices.AddRange(prices);
                _context.AnalyticsDimFeeConfigs.AddRange(fees);
                await _context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }

            // Detaches the thousands of inserted entities so the context no longer tracks them
            // when the run is finished and the method returns.
            _context.ChangeTracker.Clear();

            var result = new AnalyticsDimLoadResult
            {
                LoadRunId = runId,
                Agencies = agencies.Count,
                Locations = locations.Count,
                GoodsCategories = goods.Count,
                Vehicles = vehicles.Count,
                Routes = routes.Count,
                Prices = prices.Count,
                FeeConfigs = fees.Count,
                ElapsedMs = stopwatch.ElapsedMilliseconds,
            };
            // The finish record uses the result's Total and Summary, so it is written only after
            // every count is known.
            await AnalyticsLoadRunRecorder.FinishAsync(_context, runId, "success", result.Total, summary: result.Summary);

            _logger.LogInformation("AnalyticsDimBuilder: nạp danh mục xong trong {ElapsedMs}ms — {Summary}", result.ElapsedMs, result.Summary);
            return result;
        }
        catch (Exception ex)
        {
            // Discards the pending added rows from the failed load, so the context carries none of
            // them into the failure record written next.
            _context.ChangeTracker.Clear();
            _logger.LogError(ex, "AnalyticsDimBuilder: nạp danh mục lỗi (LoadRun {LoadRunId})", runId);
            // Stores zero rows and the exception type plus message, for example
            // "DbUpdateException: ...".
            await AnalyticsLoadRunRecorder.FinishAsync(_context, runId, "failed", 0, ex.GetType().Name + ": " + ex.Message);
            throw;
        }
    }

    // ---------------------------------------------------------------------------------
    // Agency
    // ---------------------------------------------------------------------------------

    private async Task<List<AnalyticsDimAgency>> BuildAgenciesAsync(CancellationToken ct)
    {
        // No IsDeleted filter is applied here: deleted agencies stay in the dimension with
        // IsActive false. Their parent links therefore remain resolvable for BranchOf.
        var rows = await _context.Set<Agency>().AsNoTracking()
            .Select(a => new
            {
                a.Id,
                a.Code,
                a.Name,
                a.AgencyType,
                a.CityId,
                a.ParentId,
                a.Status,
                a.IsDeleted,
            })
            .ToListAsync(ct);

        // Only positive city ids are looked up. An agency with CityId 0, or with a city missing
        // from Location, gets a null ProvinceCode.
        var cityIds = rows.Select(a => a.CityId).Where(id => id > 0).Distinct().ToList();
        var cityCodes = await _context.Set<Location>().AsNoTracking()
            .Where(l => cityIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Code })
            .ToDictionaryAsync(l => l.Id, l => l.Code, ct);

        // Chi nhánh của đại lý X = tổ tiên Type=3 gần nhất (bao gồm chính nó). Đi dọc cây, giới hạn số bước phòng vòng vô hạn.
        var byId = rows.ToDictionary(a => a.Id);
        // Walks up at most 16 levels. The walk returns null on reaching a root (ParentId <= 0), a
        // self-parent, or a parent id absent from rows, and also when a longer chain or cycle
        // exhausts the steps. Example: agency 7 (not a branch, parent 3) → agency 3 is a Branch →
        // returns 3.
        int? BranchOf(int id)
        {
            for (var i = 0; i < 16 && byId.TryGetValue(id, out var node); i++)
            {
                if (node.AgencyType == AgencyType.Branch)
                {
                    return node.Id;
                }

                if (node.ParentId <= 0 || node.ParentId == node.Id)
                {
                    return null;
                }

                id = node.ParentId;
            }

            return null;
        }

        var result = new List<AnalyticsDimAgency>(rows.Count);
        foreach (var a in rows)
        {
            // The city code is normalized as a level-1 administrative code and then clipped to 16
            // characters. IsActive needs both not deleted and Active status.
            result.Add(new AnalyticsDimAgency
            {
                AgencyId = a.Id,
                Code = Clip(a.Code, 16) ?? string.Empty,
                Name = Clip(a.Name, 200) ?? string.Empty,
                Type = a.AgencyType,
                ProvinceCode = cityCodes.TryGetValue(a.CityId, out var cityCode) ? Clip(AnalyticsAdminCodes.Normalize(cityCode, 1), 16) : null,
                ParentId = a.ParentId,
                BranchId = BranchOf(a.Id),
                IsActive = !a.IsDeleted && a.Status == AgencyStatus.Active,
            });
        }

        return result;
    }

    // ---------------------------------------------------------------------------------
    // Location
    // ---------------------------------------------------------------------------------

    private async Task<List<AnalyticsDimLocation>> BuildLocationsAsync(CancellationToken ct)
    {
        // Deleted locations are excluded. A location whose ancestor is deleted therefore fails the
        // lookup in ProvinceOf and gets a null ProvinceCode.
        var rows = await _context.Set<Location>().AsNoTracking()
            .Where(l => !l.IsDeleted)
            .Select(l => new { l.Id, l.Code, l.Name, l.Level, l.LevelType, l.ParentId, l.Surcharge })
            .ToListAsync(ct);

        var byId = rows.ToDictionary(l => l.Id);

        // Tỉnh của một điểm = leo theo cha đến cấp 1.
        string? ProvinceOf(int id)
        {
            // Four steps cover a point and three ancestors. Example: ward 50 (level 3, parent 20),
            // then district 20 (level 2, parent 1), then 1 (level 1) returns the normalized code
            // of 1 on the third step.
            for (var i = 0; i < 4 && byId.TryGetValue(id, out var node); i++)
            {
                if (node.Level == 1)
                {
                    return AnalyticsAdminCodes.Normalize(node.Code, node.Level);
                }

                if (node.ParentId <= 0 || node.ParentId == node.Id)
                {
                    return null;
                }

                id = node.ParentId;
            }

            return null;
        }

        // Each location's own code is normalized with its own level. IsRemote is true only when
        // Surcharge is positive, so a zero or negative surcharge counts as not remote.
        return rows.Select(l => new AnalyticsDimLocation
        {
            LocationId = l.Id,
            Code = Clip(AnalyticsAdminCodes.Normalize(l.Code, l.Level), 16) ?? string.Empty,
            Name = Clip(l.Name, 200) ?? string.Empty,
            Level = l.Level,
            LevelType = l.LevelType,
            ProvinceCode = Clip(ProvinceOf(l.Id), 16),
            ParentId = l.ParentId,
            IsRemote = l.Surcharge > 0,
            Surcharge = l.Surcharge,
        }).ToList();
    }

    // ---------------------------------------------------------------------------------
    // Loại hàng (danh mục cây + PricingMode của mỗi nút)
    // ---------------------------------------------------------------------------------

    private async Task<List<AnalyticsDimGoodsCategory>> BuildGoodsCategoriesAsync(CancellationToken ct)
    {
        // Both enums are compared as integers. Deleted categories are kept and end up with
        // IsActive false.
        var categories = await _context.Set<Category>().AsNoTracking()
            .Where(c => (int)c.ContentType == (int)CategoryContent.GoodsType)
            .Select(c => new { c.Id, c.Name, c.ParentId, c.IsDeleted })
            .ToListAsync(ct);

        // When a category has several non-deleted configs, only the first returned one is used.
        // The query sets no ordering.
        var configs = (await _context.Set<GoodsCategoryConfig>().AsNoTracking()
                .Where(g => !g.IsDeleted)
                .Select(g => new { g.CategoryId, g.PricingMode, g.IsActive })
                .ToListAsync(ct))
            .GroupBy(g => g.CategoryId)
            .ToDictionary(g => g.Key, g => g.First());

        return categories.Select(c =>
        {
            // Without a config, PricingMode is null and the category counts as active unless it is
            // deleted itself.
            configs.TryGetValue(c.Id, out var config);
            return new AnalyticsDimGoodsCategory
            {
                CategoryId = c.Id,
                Name = Clip(c.Name, 200) ?? string.Empty,
                ParentId = c.ParentId,
                PricingMode = config?.PricingMode,
                IsActive = !c.IsDeleted && (config?.IsActive ?? true),
            };
        }).ToList();
    }

    // payload_basis = KG mọi nơi — quy đổi tường minh ở đây, "nửa tấn" không còn kiểu mập mờ.
    public const decimal PayloadEnteredAsKgFromTonnes = 100m;

    // ---------------------------------------------------------------------------------
    // Xe — chỉ mã + chỉ tiêu phân tích. BKS, họ tên và số điện thoại tài xế không khoá, không copy.
    // ---------------------------------------------------------------------------------

    private async Task<List<AnalyticsDimVehicle>> BuildVehiclesAsync(CancellationToken ct)
    {
        // Only id, agency, payload and make/model columns are read. Deleted trucks are kept and
        // marked inactive.
        var trucks = await _context.Set<Truck>().AsNoTracking()
            .Select(t => new { t.Id, t.AgencyId, t.MaxPayload, t.Brand, t.Model, t.IsDeleted })
            .ToListAsync(ct);

        return trucks.Select(t =>
        {
            // Model khách tự gõ; ở mức phân tích giữ hãng + model.
            var model = string.Join(' ', new[] { t.Brand, t.Model }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
            // Converts the raw payload into kilograms together with a code recording how it was
            // read; see PayloadKg.
            var (payloadKg, basis) = PayloadKg(t.MaxPayload);

            // The truck Id is not stored; VehicleCode is the hasher's output for it. An empty
            // brand-plus-model string becomes null, otherwise it is clipped to 110 characters.
            return new AnalyticsDimVehicle
            {
                VehicleCode = _hasher.Hash(AnalyticsCodeKind.Vehicle, t.Id),
                AgencyId = t.AgencyId,
                MaxPayloadKg = payloadKg,
                PayloadBasis = basis,
                Model = model.Length == 0 ? null : Clip(model, 110),
                IsActive = !t.IsDeleted,
            };
        }).ToList();
    }

    /// <summary>
    /// Values of 100 or more are taken as already in kg (basis 2), and smaller positive values as
    /// tonnes multiplied by 1000 (basis 1). Non-positive values give null with basis 0. Examples:
    /// 2.5 → (2500.000, 1); 1500 → (1500, 2); 0 → (null, 0). Results are rounded to three decimals.
    /// </summary>
    public static (decimal? PayloadKg, byte Basis) PayloadKg(decimal maxPayload)
    {
        if (maxPayload <= 0)
        {
            return (null, (byte)0);
        }

        return maxPayload >= 100m
            ? (Math.Round(maxPayload, 3), (byte)2)
            : (Math.Round(maxPayload * 1000m, 3), (byte)1);
    }

    // ---------------------------------------------------------------------------------
    // Route
    // ---------------------------------------------------------------------------------

    private async Task<List<AnalyticsDimRoute>> BuildRoutesAsync(CancellationToken ct)
        => (await _context.Set<Route>().AsNoTracking()
            .Where(r => !r.IsDeleted)
            .Select(r => new { r.Id, r.Name, r.DistanceMin, r.DistanceMax, r.DisplayOrder })
            .ToListAsync(ct))
            .Select(r => new AnalyticsDimRoute
            {
                RouteId = r.Id,
                Name = Clip(r.Name, 200) ?? string.Empty,
                DistanceMinKm = r.DistanceMin.GetValueOrDefault() / 1000m,
                DistanceMaxKm = r.DistanceMax.GetValueOrDefault() / 1000m,
                DisplayOrder = r.DisplayOrder,
            })
            .ToList();

    // ---------------------------------------------------------------------------------
    // Bảng giá công khai — đúng những dòng chats "lựa chọn bảng giá thường" tra: CustomerId = khách mặc định.
    // Lấy ~"mặt bằng giá chung", không rìa quote-riêng-theo-khách; chạy lại thì thay nhau.
    // ---------------------------------------------------------------------------------

    private async Task<List<AnalyticsDimPrice>> BuildPublicPricesAsync(CancellationToken ct)
    {
        // Two rows are enough to tell "exactly one" from "more than one". Ordering by Id makes the
        // logged ids stable.
        var defaultCustomers = await _context.Set<Customer>().AsNoTracking()
            .Where(c => c.IsDefaultCustomer && !c.IsDeleted)
            .OrderBy(c => c.Id)
            .Select(c => c.Id)
            .Take(2)
            .ToListAsync(ct);

        // With no default customer the list comes back empty silently. With several, an error is
        // logged and it is also empty. Either way the old price rows are still deleted in
        // BuildAsync, so the price dimension ends up empty.
        if (defaultCustomers.Count != 1)
        {
            if (defaultCustomers.Count > 1)
            {
                _logger.LogError(
                    "AnalyticsDimBuilder: có nhiều hơn một khách mặc định (Id {Ids}) — không chép bảng giá công khai nào; sửa dữ liệu khách trước.",
                    string.Join(", ", defaultCustomers));
            }

            return [];
        }

        var defaultCustomerId = defaultCustomers[0];
        // Only non-deleted prices belonging to the single default customer are copied.
        var rows = await _context.Set<Price>().AsNoTracking()
            .Where(p => !p.IsDeleted && p.CustomerId == defaultCustomerId)
            .Select(p => new
            {
                p.Id,
                p.RouteId,
                p.GoodsCategoryId,
                p.OptionId,
                p.PriceType,
                p.MinWeight,
                p.MaxWeight,
                p.StepWeight,
                p.Value,
                p.DisplayOrder,
            })
            .ToListAsync(ct);

        // Nhãn hiển thị của option — map bằng dictionary một lượt theo danh sách Id thực có.
        var optionIds = rows.Where(p => p.OptionId.HasValue).Select(p => p.OptionId!.Value).Distinct().ToList();
        // The label query is skipped when no price has an option. An option id with no matching
        // row leaves OptionLabel null.
        var optionLabels = optionIds.Count == 0
            ? new Dictionary<int, string>()
            : await _context.Set<GoodsAttributeOption>().AsNoTracking()
                .Where(o => optionIds.Contains(o.Id))
                .ToDictionaryAsync(o => o.Id, o => o.Label, ct);

        // The three weight fields are the source values divided by 1000. For example, MinWeight
        // 1500 becomes MinWeightKg 1.5.
        return rows.Select(p => new AnalyticsDimPrice
        {
            PriceId = p.Id,
            RouteId = p.RouteId,
            GoodsCategoryId = p.GoodsCategoryId,
            OptionId = p.OptionId,
            OptionLabel = p.OptionId.HasValue && optionLabels.TryGetValue(p.OptionId.Value, out var label) ? Clip(label, 200) : null,
            PriceType = p.PriceType,
            MinWeightKg = p.MinWeight / 1000m,
            MaxWeightKg = p.MaxWeight / 1000m,
            StepWeightKg = p.StepWeight / 1000m,
            Value = p.Value,
            DisplayOrder = p.DisplayOrder,
        }).ToList();
    }

    // Config
    // ---------------------------------------------------------------------------------

    private async Task<List<AnalyticsDimFeeConfig>> BuildFeeConfigsAsync(CancellationToken ct)
        => (await _context.Set<FeeConfig>().AsNoTracking()
            .Where(f => !f.IsDeleted)
            .Select(f => new { f.Id, f.Code, f.Value, f.EffectiveFrom, f.EffectiveTo })
            .ToListAsync(ct))
            .Select(f => new AnalyticsDimFeeConfig
            {
                FeeConfigId = f.Id,
                Code = Clip(f.Code, 64) ?? string.Empty,
                Value = f.Value,
                EffectiveFrom = f.EffectiveFrom,
                EffectiveTo = f.EffectiveTo,
            })
            .ToList();

    /// <summary>
    /// Null stays null. Otherwise surrounding whitespace is trimmed and the result is cut to max
    /// UTF-16 characters: "  ABCD " with max 2 gives "AB". Callers add ?? string.Empty for required
    /// columns.
    /// </summary>
    private static string? Clip(string? value, int max)
    {
        if (value is null)
        {
            return null;
        }

        var trimmed = value.Trim();
        return trimmed.Length > max ? trimmed[..max] : trimmed;
    }
}

/*
 * Builds read-only truck condition views: a paged fleet list, a single-truck profile, a driver's
 * own truck and one component's maintenance history. Each public entry first narrows trucks by the
 * caller's agency scope. It then loads active components, the current odometer and the configured
 * thresholds, and hands each component to the condition evaluator. CountLevel tallies the
 * evaluator's alert levels per truck and keeps the most severe one seen. Agency, component type
 * and garage names are looked up by id in separate batched queries after the main rows are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    /// <summary>
    /// The read side of the truck health board:
    ///   • Fleet grid — one <see cref="TruckConditionItem"/> row per truck with its worst component level.
    ///   • Truck profile — one row per ACTIVE component, each carrying its alert level, next-due
    ///     dates and the replacement behind the reset.
    ///   • Driver condition — the same header, scoped to one driver's truck.
    ///
    /// All of this is READ-ONLY and runs off TruckComponent (counters), TruckMaintLink (who reset
    /// what, and when) and the current odo.
    /// </summary>
    public class TruckConditionService : ITruckConditionService
    {
        /// <summary>
        /// All collaborators are injected and only read from. No per-request state is kept in
        /// fields, so every call reloads thresholds, the clock and odometer readings.
        /// </summary>
        private readonly IRepository<Truck> _truckRepository;
        private readonly IRepository<Agency> _agencyRepository;
        private readonly IRepository<TruckComponent> _componentRepository;
        private readonly IRepository<TruckComponentType> _componentTypeRepository;
        private readonly IRepository<TruckMaintLink> _maintLinkRepository;
        private readonly IRepository<TruckMaintenance> _maintenanceRepository;
        private readonly IRepository<Garage> _garageRepository;
        /// <summary>
        /// Supplies the current odometer with its recording time, age and source. It is used here
        /// both in a batch form keyed by truck id and in a single-truck form.
        /// </summary>
        private readonly ITruckOdoService _truckOdoService;
        private readonly ITruckMaintenanceSettings _settings;
        /// <summary>
        /// Turns one component's input and the current time into usage figures and an alert level;
        /// this service only tallies and copies what it returns.
        /// </summary>
        private readonly IComponentConditionEvaluator _evaluator;

        public TruckConditionService(
            IRepository<Truck> truckRepository,
            IRepository<Agency> agencyRepository,
            IRepository<TruckComponent> componentRepository,
            IRepository<TruckComponentType> componentTypeRepository,
            IRepository<TruckMaintLink> maintLinkRepository,
            IRepository<TruckMaintenance> maintenanceRepository,
            IRepository<Garage> garageRepository,
            ITruckOdoService truckOdoService,
            ITruckMaintenanceSettings settings,
            IComponentConditionEvaluator evaluator)
        {
            _truckRepository = truckRepository;
            _agencyRepository = agencyRepository;
            _componentRepository = componentRepository;
            _componentTypeRepository = componentTypeRepository;
            _maintLinkRepository = maintLinkRepository;
            _maintenanceRepository = maintenanceRepository;
            _garageRepository = garageRepository;
            _truckOdoService = truckOdoService;
            _settings = settings;
            _evaluator = evaluator;
        }

        /// <summary>
        /// Returns one page of trucks with condition counters. A null scope, or one that sees
        /// nothing, yields an empty result rather than null, so callers can bind it directly.
        /// </summary>
        public async Task<SmartTableResult<TruckConditionItem>> SearchFleet(SmartTableParam param, MaintenanceAgencyScope? scope)
        {
            if (scope == null || scope.SeesNothing)
            {
                return new SmartTableResult<TruckConditionItem>
                {
                    Items = new List<TruckConditionItem>(),
                    TotalRecord = 0,
                    NumberOfPages = 0,
                };
            }

            IQueryable<Truck> query = _truckRepository.Query();

            // Unrestricted scopes skip the agency filter; otherwise only trucks in the scope's
            // agencies remain. The predicate's agency filter below is added on top, so asking for
            // an agency outside the scope returns no rows.
            if (!scope.IsUnrestricted)
            {
                query = query.Where(x => scope.AgencyIds.Contains(x.AgencyId));
            }

            if (param?.Search?.PredicateObject != null)
            {
                var predicate = param.Search.PredicateObject;

                // Filter values arrive as loose objects. ReadInt maps null or unparsable input to
                // 0, and 0 or less means no agency filter.
                int agencyId = ReadInt(predicate.AgencyId);
                if (agencyId > 0)
                {
                    query = query.Where(x => x.AgencyId == agencyId);
                }

                int status = ReadInt(predicate.OperatingStatus);
                // Zero means no filter. Values that are not members of OperatingStatus are ignored
                // instead of producing an empty page.
                if (status > 0 && Enum.IsDefined(typeof(OperatingStatus), status))
                {
                    var operatingStatus = (OperatingStatus)status;
                    query = query.Where(x => x.OperatingStatus == operatingStatus);
                }

                if (predicate.Keyword != null)
                {
                    // The keyword is a substring match on the licence plate; a keyword that is
                    // blank after trimming adds no filter.
                    string keyword = predicate.Keyword.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        query = query.Where(x => x.LicensePlate.Contains(keyword));
                    }
                }
            }

            // Only the header columns are projected and then paged by ToSmartTableResultAsync.
            // Condition counters are filled afterwards, so the evaluator runs only for trucks on
            // the returned page, and the counters are not available to the query's filters or
            // sort.
            var result = await query
                .Select(x => new
                {
                    x.Id,
                    x.LicensePlate,
                    x.AgencyId,
                    x.OperatingStatus,
                    x.CreatedTime,
                    x.UpdatedTime,
                })
                .ToSmartTableResultAsync(param, x => new TruckConditionItem
                {
                    Id = x.Id,
                    TruckId = x.Id,
                    LicensePlate = x.LicensePlate,
                    AgencyId = x.AgencyId,
                    OperatingStatus = x.OperatingStatus,
                });

            // ToList makes a new list but holds the same item objects, so FillConditionAsync's
            // changes show up in result.Items. A null Items passes an empty list, which returns at
            // once.
            await FillConditionAsync(result.Items?.ToList() ?? new List<TruckConditionItem>());

            return result;
        }

        /// <summary>
        /// Returns null for a missing or empty scope, a non-positive id, or a truck outside the
        /// scope, so a hidden truck looks the same to the caller as a missing one.
        /// </summary>
        public async Task<TruckProfileItem?> GetTruckProfile(int truckId, MaintenanceAgencyScope? scope)
        {
            if (scope == null || scope.SeesNothing || truckId <= 0)
            {
                return null;
            }

            var query = _truckRepository.Query().Where(x => x.Id == truckId);

            if (!scope.IsUnrestricted)
            {
                query = query.Where(x => scope.AgencyIds.Contains(x.AgencyId));
            }

            var truck = await query.FirstOrDefaultAsync();
            if (truck == null)
            {
                return null;
            }

            // Header counters start at zero. BuildComponentConditionsAsync writes the odometer
            // fields and tallies levels into this same object while it builds the component rows.
            var header = new TruckConditionItem
            {
                Id = truck.Id,
                TruckId = truck.Id,
                LicensePlate = truck.LicensePlate,
                AgencyId = truck.AgencyId,
                OperatingStatus = truck.OperatingStatus,
            };

            var components = await BuildComponentConditionsAsync(truck, header);

            await FillAgencyNamesAsync(new List<TruckConditionItem> { header });

            return new TruckProfileItem
            {
                Truck = header,
                Components = components,
            };
        }

        /// <summary>
        /// Driver-facing view with no agency scope: the driver's user id alone selects the truck
        /// through CurrentDriverId, and the first matching truck is used. Returns null when the id
        /// is not positive or no truck has that driver.
        /// </summary>
        public async Task<TruckProfileItem?> GetConditionForDriver(int driverUserId)
        {
            if (driverUserId <= 0)
            {
                return null;
            }

            var truck = await _truckRepository.Query()
                .Where(x => x.CurrentDriverId == driverUserId)
                .FirstOrDefaultAsync();

            if (truck == null)
            {
                return null;
            }

            var header = new TruckConditionItem
            {
                Id = truck.Id,
                TruckId = truck.Id,
                LicensePlate = truck.LicensePlate,
                AgencyId = truck.AgencyId,
                OperatingStatus = truck.OperatingStatus,
            };

            var components = await BuildComponentConditionsAsync(truck, header);

            await FillAgencyNamesAsync(new List<TruckConditionItem> { header });

            return new TruckProfileItem
            {
                Truck = header,
                Components = components,
            };
        }

        /// <summary>
        /// Work done on one fixed unit. Every row links a piece of the money back to the garage that
        /// should have done a good job. Newest change first.
        /// </summary>
        public async Task<List<ComponentHistoryItem>> GetComponentHistory(int componentId, MaintenanceAgencyScope? scope)
        {
            // The same empty list is returned for a bad id, a missing scope and a component
            // outside the scope.
            var result = new List<ComponentHistoryItem>();

            if (scope == null || scope.SeesNothing || componentId <= 0)
            {
                return result;
            }

            // The component is joined to its truck so that the scope check can use the truck's
            // agency.
            var componentQuery =
                from tc in _componentRepository.Query()
                join t in _truckRepository.Query() on tc.TruckId equals t.Id
                where tc.Id == componentId
                select new { Component = tc, Truck = t };

            if (!scope.IsUnrestricted)
            {
                componentQuery = componentQuery.Where(x => scope.AgencyIds.Contains(x.Truck.AgencyId));
            }

            var component = await componentQuery.FirstOrDefaultAsync();

            if (component == null)
            {
                return result;
            }

            // Every link for the component is listed, whatever its action type, with the newest
            // maintenance first. Id descending orders maintenances that share a StartTime.
            var links = await (
                    from l in _maintLinkRepository.Query()
                    join m in _maintenanceRepository.Query() on l.TruckMaintenanceId equals m.Id
                    where l.TruckComponentId == componentId
                    orderby m.StartTime descending, m.Id descending
                    select new
                    {
                        LinkId = l.Id,
                        l.ActionType,
                        l.LineCost,
                        MaintenanceId = m.Id,
                        m.Title,
                        m.StartTime,
                        m.Odo,
                        m.GarageId,
                        m.GarageName,
                        m.UserId,
                        m.HasInvoice,
                        m.InvoiceUrl,
                    })
                .ToListAsync();

            // Duplicate garage ids are removed inside GetGarageNamesAsync, so the raw list is
            // passed.
            var garageIds = links
                .Where(x => x.GarageId.HasValue)
                .Select(x => x.GarageId!.Value)
                .ToList();

            var garageMap = await GetGarageNamesAsync(garageIds);

            foreach (var link in links)
            {
                // Prefers the garage's current name from the Garage table. Falls back to the name
                // stored on the maintenance when there is no GarageId or no garage row is found.
                string? garageName = (link.GarageId.HasValue && garageMap.TryGetValue(link.GarageId.Value, out var n))
                    ? n
                    : link.GarageName;

                result.Add(new ComponentHistoryItem
                {
                    Id = link.LinkId,
                    TruckMaintenanceId = link.MaintenanceId,
                    Title = link.Title,
                    StartTime = link.StartTime,
                    Odo = link.Odo,
                    ActionType = link.ActionType,
                    LineCost = link.LineCost,
                    GarageName = garageName,
                    UserId = link.UserId,
                    HasInvoice = link.HasInvoice,
                    InvoiceUrl = link.InvoiceUrl,
                });
            }

            return result;
        }

        // ── Fleet grid: one lightweight header row per truck ──
        private async Task FillConditionAsync(List<TruckConditionItem> items)
        {
            // An empty page needs no evaluation, and agency names are skipped too.
            if (items == null || !items.Any())
            {
                return;
            }

            // Odometer readings, thresholds and the clock are taken once for the whole page, so
            // every component on the page is judged against the same time.
            var truckIds = items.Select(x => x.TruckId).Distinct().ToList();
            var odoMap = await _truckOdoService.GetCurrentOdoAsync(truckIds);
            var thresholds = await _settings.GetThresholdsAsync();
            var now = DateTimeHelper.CurrentTime();

            // Active components for all page trucks come from one query and are split per truck in
            // memory below.
            var components = await _componentRepository.Query()
                .Where(x => truckIds.Contains(x.TruckId) && x.IsActive)
                .ToListAsync();

            var typeMap = await GetComponentTypeMapAsync(components.Select(x => x.ComponentTypeId));

            foreach (var item in items)
            {
                odoMap.TryGetValue(item.TruckId, out TruckOdoInfo? odoInfo);
                // A truck with no odometer entry gets a new empty TruckOdoInfo rather than being
                // skipped, so its components are still evaluated with those default values.
                if (odoInfo == null)
                {
                    odoInfo = new TruckOdoInfo();
                }

                item.CurrentOdo = odoInfo.Odo;
                item.OdoRecordedAt = odoInfo.RecordedAt;
                item.OdoAgeInDays = odoInfo.AgeInDays;
                item.OdoSource = odoInfo.Source;

                // Retired trucks are flagged to the evaluator, which decides how that affects each
                // component's level.
                bool retired = item.OperatingStatus == OperatingStatus.Retired;

                foreach (var component in components.Where(x => x.TruckId == item.TruckId))
                {
                    // ComponentCount counts every active component, including those whose level is
                    // null and so adds to no alert counter.
                    item.ComponentCount++;

                    // When a component's type is not found, ComponentConditionInput.From receives
                    // a null type.
                    typeMap.TryGetValue(component.ComponentTypeId, out var type);
                    var input = ComponentConditionInput.From(component, type, odoInfo!, thresholds, retired);
                    var result = _evaluator.Evaluate(input, now);

                    CountLevel(item, result.Level);
                }
            }

            await FillAgencyNamesAsync(items);
        }

        // ── Truck profile: one lightweight row per ACTIVE component ──
        private async Task<List<TruckComponentConditionItem>> BuildComponentConditionsAsync(Truck truck, TruckConditionItem header)
        {
            var result = new List<TruckComponentConditionItem>();

            // Uses the single-truck odometer lookup. Its values go straight onto the header, so
            // they are set even when the truck has no active components.
            var odo = await _truckOdoService.GetCurrentOdoAsync(truck.Id);
            header.CurrentOdo = odo.Odo;
            header.OdoRecordedAt = odo.RecordedAt;
            header.OdoAgeInDays = odo.AgeInDays;
            header.OdoSource = odo.Source;

            // Sorting by type and then position fixes the order of the returned rows.
            var components = await _componentRepository.Query()
                .Where(x => x.TruckId == truck.Id && x.IsActive)
                .OrderBy(x => x.ComponentTypeId)
                .ThenBy(x => x.Position)
                .ToListAsync();

            // With no active components, the empty list is returned with ComponentCount at 0 and
            // no WorstLevel, and thresholds and replacement history are not loaded.
            if (!components.Any())
            {
                return result;
            }

            var typeMap = await GetComponentTypeMapAsync(components.Select(x => x.ComponentTypeId));
            var thresholds = await _settings.GetThresholdsAsync();
            var now = DateTimeHelper.CurrentTime();
            // The last replacement for every component is loaded in one batch. Components with no
            // replacement link are absent from the map.
            var lastReplacements = await GetLastReplacementsAsync(components.Select(x => x.Id).ToList());
            bool retired = truck.OperatingStatus == OperatingStatus.Retired;

            foreach (var component in components)
            {
                typeMap.TryGetValue(component.ComponentTypeId, out var type);

                var input = ComponentConditionInput.From(component, type, odo, thresholds, retired);
                var result2 = _evaluator.Evaluate(input, now);

                // The header is tallied from the same evaluations as the rows, so a profile's
                // counts match the component rows it returns.
                header.ComponentCount++;
                CountLevel(header, result2.Level);

                // Without a replacement link, both LastReplaced fields stay null.
                bool hasLast = lastReplacements.TryGetValue(component.Id, out var last);

                result.Add(new TruckComponentConditionItem
                {
                    Id = component.Id,
                    TruckComponentId = component.Id,
                    TruckId = component.TruckId,
                    LicensePlate = truck.LicensePlate,
                    ComponentTypeId = component.ComponentTypeId,
                    ComponentTypeName = type?.Name,
                    Position = component.Position,
                    InstalledDate = component.InstalledDate,
                    InstalledOdo = component.InstalledOdo,
                    Source = component.Source,
                    EffectiveLifespanKm = input.EffectiveLifespanKm,
                    EffectiveLifespanMonths = input.EffectiveLifespanMonths,

                    KmUsed = result2.KmUsed,
                    KmRemaining = result2.KmRemaining,
                    DaysUsed = result2.DaysUsed,
                    DaysRemaining = result2.DaysRemaining,
                    DueDate = result2.DueDate,
                    KmPercent = result2.KmPercent,
                    TimePercent = result2.TimePercent,
                    UsagePercent = result2.UsagePercent,

                    Level = result2.Level,
                    ConditionNote = result2.Note,

                    LastReplacedAt = hasLast ? last.ReplacedAt : (DateTimeOffset?)null,
                    LastReplacedGarage = hasLast ? last.GarageName : null,
                });
            }

            return result;
        }

        /// <summary>
        /// Last replacement PER COMPONENT — the date and the garage behind the reset.
        /// The join is done up front and projected; the "latest per component" part is done in
        /// LINQ-to-objects.
        /// </summary>
        private async Task<Dictionary<int, (DateTimeOffset ReplacedAt, string? GarageName)>> GetLastReplacementsAsync(List<int> componentIds)
        {
            // A null or empty id list returns an empty map without a query.
            var result = new Dictionary<int, (DateTimeOffset, string?)>();

            if (componentIds == null || componentIds.Count == 0)
            {
                return result;
            }

            // Only links whose action type is ComponentAction count as a replacement. Links
            // without a component id are excluded before the id check.
            var links = await (
                    from l in _maintLinkRepository.Query()
                    join m in _maintenanceRepository.Query() on l.TruckMaintenanceId equals m.Id
                    where l.TruckComponentId != null
                          && componentIds.Contains(l.TruckComponentId!.Value)
                          && l.ActionType == MaintenanceActionType.ComponentAction
                    select new
                    {
                        ComponentId = l.TruckComponentId!.Value,
                        m.StartTime,
                        m.GarageId,
                        m.GarageName,
                    })
                .ToListAsync();

            var garageIds = links
                .Where(x => x.GarageId.HasValue)
                .Select(x => x.GarageId!.Value)
                .ToList();

            var garageMap = await GetGarageNamesAsync(garageIds);

            // Example: component 7 has two ComponentAction links whose maintenances started at T1
            // and a later T2. It keeps T2 and that maintenance's garage. Component ids with no
            // links never form a group, so they get no entry.
            foreach (var group in links.GroupBy(x => x.ComponentId))
            {
                var latest = group.OrderByDescending(x => x.StartTime).First();

                // Same name rule as the history: the current garage name first, with the name
                // stored on the maintenance as fallback.
                string? garageName = latest.GarageId.HasValue && garageMap.TryGetValue(latest.GarageId.Value, out var name)
                    ? name
                    : latest.GarageName;

                result[group.Key] = (latest.StartTime, garageName);
            }

            return result;
        }

        private async Task<Dictionary<int, TruckComponentType>> GetComponentTypeMapAsync(IEnumerable<int> typeIds)
        {
            // Null input is treated as empty and duplicate ids are removed; no query runs when no
            // ids remain.
            var ids = (typeIds ?? Enumerable.Empty<int>()).Distinct().ToList();
            if (!ids.Any())
            {
                return new Dictionary<int, TruckComponentType>();
            }

            return await _componentTypeRepository.Query()
                .Where(x => ids.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x);
        }

        private async Task<Dictionary<int, string?>> GetGarageNamesAsync(IEnumerable<int> garageIds)
        {
            var ids = (garageIds ?? Enumerable.Empty<int>()).Distinct().ToList();
            if (!ids.Any())
            {
                return new Dictionary<int, string?>();
            }

            // Ids with no garage row are missing from the map, and callers then fall back through
            // TryGetValue.
            return await _garageRepository.Query()
                .Where(x => ids.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => (string?)x.Name);
        }

        private async Task FillAgencyNamesAsync(List<TruckConditionItem> items)
        {
            // Agency ids of zero or less are ignored. Items whose agency is not found keep their
            // existing AgencyName.
            var agencyIds = items.Select(x => x.AgencyId).Where(x => x > 0).Distinct().ToList();
            if (!agencyIds.Any())
            {
                return;
            }

            var agencyMap = await _agencyRepository.Query()
                .Where(x => agencyIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.Name);

            foreach (var item in items)
            {
                if (agencyMap.TryGetValue(item.AgencyId, out var agencyName))
                {
                    item.AgencyName = agencyName;
                }
            }
        }

        /// <summary>
        /// Adds one component's level to a truck's counters and raises WorstLevel when the new
        /// level is more severe. A null level changes nothing. Levels other than DueSoon, Overdue
        /// and StaleOdo add to no counter, but one can still become WorstLevel while none is set.
        /// </summary>
        private static void CountLevel(TruckConditionItem item, ComponentAlertLevel? level)
        {
            if (level == null)
            {
                return;
            }

            switch (level.Value)
            {
                case ComponentAlertLevel.DueSoon:
                    item.DueSoonCount++;
                    break;
                case ComponentAlertLevel.Overdue:
                    item.OverdueCount++;
                    break;
                case ComponentAlertLevel.StaleOdo:
                    item.StaleOdoCount++;
                    break;
            }

            // Example: the levels StaleOdo, Overdue and DueSoon in turn set WorstLevel to
            // StaleOdo, then Overdue (3 > 1). It stays Overdue, since 2 is not greater than 3.
            // When severities are equal, the first level seen is kept.
            if (!item.WorstLevel.HasValue || Severity(level.Value) > Severity(item.WorstLevel.Value))
            {
                item.WorstLevel = level.Value;
            }
        }

        /// <summary>
        /// Ranks alert levels for WorstLevel. Any other level ranks 0, so it never replaces one of
        /// the three ranked levels.
        /// </summary>
        private static int Severity(ComponentAlertLevel level)
        {
            return level switch
            {
                ComponentAlertLevel.Overdue => 3,
                ComponentAlertLevel.DueSoon => 2,
                ComponentAlertLevel.StaleOdo => 1,
                _ => 0,
            };
        }

        /// <summary>
        /// Parses a filter value through its string form: 12 or "12" give 12, while null, "abc" or
        /// "1.5" give 0, which callers read as no filter.
        /// </summary>
        private static int ReadInt(object? value)
        {
            if (value == null)
            {
                return 0;
            }

            return int.TryParse(value.ToString(), out int result) ? result : 0;
        }
    }
}

/*
 * Lists truck component alerts as a paged table, joining each alert to its component, that
 * component's truck and the component's type into one flat row. Unless the scope is unrestricted,
 * the query is first narrowed to the caller's agencies. It is then narrowed by optional filters
 * read from the SmartTableParam query dictionary. Finally it is ordered newest trigger first and
 * passed to SmartTableProcessAsync along with a mapper into TruckComponentAlertItem. Filter values
 * arrive as untyped objects, so ReadInt and ReadBool convert them through their string form.
 */
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public class TruckComponentAlertService : ITruckComponentAlertService
    {
        private readonly IRepository<TruckComponentAlert> _alertRepository;
        private readonly IRepository<TruckComponent> _componentRepository;
        private readonly IRepository<TruckComponentType> _componentTypeRepository;
        private readonly IRepository<Truck> _truckRepository;

        public TruckComponentAlertService(
            IRepository<TruckComponentAlert> alertRepository,
            IRepository<TruckComponent> componentRepository,
            IRepository<TruckComponentType> componentTypeRepository,
            IRepository<Truck> truckRepository)
        {
            _alertRepository = alertRepository;
            _componentRepository = componentRepository;
            _componentTypeRepository = componentTypeRepository;
            _truckRepository = truckRepository;
        }

        public async Task<SmartTableResult<TruckComponentAlertItem>> Search(
            SmartTableParam param, MaintenanceAgencyScope scope)
        {
            // These are inner joins, so an alert is returned only when its component, the
            // component's truck and the component's type all exist.
            var query =
                from alert in _alertRepository.Query()
                join component in _componentRepository.Query()
                    on alert.TruckComponentId equals component.Id
                join truck in _truckRepository.Query()
                    on component.TruckId equals truck.Id
                join componentType in _componentTypeRepository.Query()
                    on component.ComponentTypeId equals componentType.Id
                select new
                {
                    // AgencyId and ComponentTypeId are carried in the projection so the filters
                    // below can use them; ComponentTypeId is not copied into the result item.
                    alert.Id,
                    TruckComponentId = component.Id,
                    TruckId = component.TruckId,
                    truck.LicensePlate,
                    truck.AgencyId,
                    ComponentTypeId = componentType.Id,
                    ComponentTypeName = componentType.Name,
                    component.Position,
                    alert.Level,
                    alert.TriggeredDate,
                    alert.SnapshotKmUsed,
                    alert.SnapshotDaysUsed,
                    alert.NotifiedAt,
                    alert.ResolvedAt
                };

            // A restricted scope keeps only alerts on trucks whose AgencyId is non-null and
            // contained in scope.AgencyIds, so an empty AgencyIds list yields no rows.
            if (!scope.IsUnrestricted)
                query = query.Where(x => x.AgencyId != null && scope.AgencyIds.Contains(x.AgencyId));

            // Các filter query thô từ SmartTableParam (lưu tạm kiểu `object`, cần parse đúng kiểu)
            var queries = param.Queries;
            // Id filters treat 0 as not set. A missing key, a null value or text that does not
            // parse all read as 0, and the checks below apply a filter only when the value is
            // greater than 0.
            int truckIdFilter = ReadInt(queries.GetValueOrDefault("TruckId"));
            int truckComponentIdFilter = ReadInt(queries.GetValueOrDefault("TruckComponentId"));
            int agencyIdFilter = ReadInt(queries.GetValueOrDefault("AgencyId"));
            int componentTypeIdFilter = ReadInt(queries.GetValueOrDefault("ComponentTypeId"));
            // Position and Level are applied whenever their key is present. A null or unparseable
            // value makes ReadInt return 0, and the filter then matches the enum member whose
            // value is 0.
            ComponentPosition? positionFilter = queries.TryGetValue("Position", out var pos)
                ? (ComponentPosition)ReadInt(pos)
                : null;
            ComponentAlertLevel? levelFilter = queries.TryGetValue("Level", out var lvl)
                ? (ComponentAlertLevel)ReadInt(lvl)
                : null;
            // IsResolved is tri-state: true keeps alerts that have a ResolvedAt, false keeps those
            // without one, and null applies no filter.
            bool? isResolved = ReadBool(queries.GetValueOrDefault("IsResolved"));

            if (truckIdFilter > 0)
                query = query.Where(x => x.TruckId == truckIdFilter);
            if (truckComponentIdFilter > 0)
                query = query.Where(x => x.TruckComponentId == truckComponentIdFilter);
            if (agencyIdFilter > 0)
                query = query.Where(x => x.AgencyId == agencyIdFilter);
            if (componentTypeIdFilter > 0)
                query = query.Where(x => x.ComponentTypeId == componentTypeIdFilter);
            if (positionFilter != null)
                query = query.Where(x => x.Position == positionFilter.Value);
            if (levelFilter != null)
                query = query.Where(x => x.Level == levelFilter.Value);
            if (isResolved != null)
                query = query.Where(x => isResolved.Value ? x.ResolvedAt != null : x.ResolvedAt == null);

            // Ordering by TriggeredDate descending is applied before SmartTableProcessAsync, which
            // receives the lambda that maps each projected row into the returned item type.
            var result = await query
                .OrderByDescending(x => x.TriggeredDate)
                .SmartTableProcessAsync(param,
                    (x) => new TruckComponentAlertItem()
                        {
                            Id = x.Id,
                            TruckComponentId = x.TruckComponentId,
                            TruckId = x.TruckId,
                            LicensePlate = x.LicensePlate,
                            AgencyId = x.AgencyId,
                            ComponentTypeName = x.ComponentTypeName,
                            Position = x.Position,
                            Level = x.Level,
                            TriggeredDate = x.TriggeredDate,
                            SnapshotKmUsed = x.SnapshotKmUsed,
                            SnapshotDaysUsed = x.SnapshotDaysUsed,
                            NotifiedAt = x.NotifiedAt,
                            ResolvedAt = x.ResolvedAt
                        });

            return result;
        }

        /// <summary>
        /// Parsing through ToString accepts boxed ints and strings such as "42" alike, while values
        /// like "4.5" or "abc" give 0.
        /// </summary>
        private static int ReadInt(object? value)
        {
            if (value == null) return 0;
            return int.TryParse(value.ToString(), out var n) ? n : 0;
        }

        /// <summary>
        /// Unparseable input returns null rather than false, so a bad value disables the resolved
        /// filter instead of selecting unresolved alerts; bool.TryParse accepts "true" or "false"
        /// in any letter case.
        /// </summary>
        private static bool? ReadBool(object? value)
        {
            if (value == null) return null;
            return bool.TryParse(value.ToString(), out var b) ? b : null;
        }
    }
}

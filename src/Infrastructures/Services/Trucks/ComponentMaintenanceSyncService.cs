/*
 * Keeps truck components consistent with a maintenance record. It first swaps the positions of
 * components flagged for rotation in the record, then recomputes each touched component's
 * installation date, odometer and source. These values come from its latest install link, or from
 * factory data when there is no such link. SyncAsync fixes the order: rotations are validated and
 * applied before any recalculation, and a rejected rotation returns its Recheck result with no
 * recalculation. Open alerts for a component are resolved only when its installation data actually
 * changes.
 */
using Lada.Framework.Data.Repositories;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public class ComponentMaintenanceSyncService : IComponentMaintenanceSyncService
    {
        private readonly IRepository<TruckComponent> _componentRepository;
        private readonly IRepository<TruckMaintLink> _linkRepository;
        private readonly IRepository<TruckMaintenance> _maintenanceRepository;
        private readonly IRepository<TruckComponentAlert> _alertRepository;

        public ComponentMaintenanceSyncService(
            IRepository<TruckComponent> componentRepository,
            IRepository<TruckMaintLink> linkRepository,
            IRepository<TruckMaintenance> maintenanceRepository,
            IRepository<TruckComponentAlert> alertRepository)
        {
            _componentRepository = componentRepository;
            _linkRepository = linkRepository;
            _maintenanceRepository = maintenanceRepository;
            _alertRepository = alertRepository;
        }

        public async Task<BaseResult> SyncAsync(
            TruckMaintenance maintenance,
            List<TruckMaintLink> newRotateLinks,
            IEnumerable<int> touchedComponentIds,
            int userId,
            string userName)
        {
            // A null maintenance counts as success and nothing is touched.
            var result = new BaseResult { Result = Result.Success };

            if (maintenance == null)
            {
                return result;
            }

            // Rotation must succeed before any recalculation runs; a Recheck or other non-success
            // result is returned as is.
            var rotateResult = await ApplyRotationsAsync(maintenance, newRotateLinks, userId, userName);
            if (rotateResult.Result != Result.Success)
            {
                return rotateResult;
            }

            // A null list is treated as empty, and non-positive and repeated ids are dropped so
            // each component is recalculated once, e.g. [3, 0, 3, -1] becomes [3].
            var componentIds = (touchedComponentIds ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().ToList();

            foreach (var componentId in componentIds)
            {
                // Passing the maintenance's truck id makes recalculation skip components that now
                // belong to another truck.
                await RecalculateInstallationAsync(componentId, maintenance.TruckId, userId, userName);
            }

            return result;
        }

        /// <summary>
        /// Public so it can run on its own; an expectedTruckId of zero or less turns off the truck
        /// check.
        /// </summary>
        public async Task RecalculateInstallationAsync(int componentId, int expectedTruckId, int userId, string userName)
        {
            var component = await _componentRepository.Query().FirstOrDefaultAsync(x => x.Id == componentId);
            if (component == null)
            {
                return;
            }

            if (expectedTruckId > 0 && component.TruckId != expectedTruckId)
            {
                return;
            }

            // Picks the Install link whose maintenance has the latest StartTime, breaking ties by
            // the higher maintenance Id, and reads only that maintenance's start time and
            // odometer.
            var latest = await _linkRepository.Query()
                .Join(
                    _maintenanceRepository.Query(),
                    link => link.TruckMaintenanceId,
                    maintenance => maintenance.Id,
                    (link, maintenance) => new { link, maintenance })
                .Where(x => x.link.TruckComponentId == componentId && x.link.ActionType == MaintenanceActionType.Install)
                .OrderByDescending(x => x.maintenance.StartTime)
                .ThenByDescending(x => x.maintenance.Id)
                .Select(x => new { x.maintenance.StartTime, x.maintenance.Odo })
                .FirstOrDefaultAsync();

            DateTimeOffset installedDate;
            int? installedOdo;
            ComponentSource source;

            // Logbook data wins over factory data; with neither, the component is left as it is
            // and its alerts stay open.
            if (latest != null)
            {
                installedDate = latest.StartTime;
                installedOdo = latest.Odo;
                source = ComponentSource.Logbook;
            }
            else if (component.FactoryInstalledDate.HasValue)
            {
                installedDate = component.FactoryInstalledDate.Value;
                installedOdo = component.FactoryInstalledOdo;
                source = ComponentSource.Factory;
            }
            else
            {
                return;
            }

            // All three values are compared, so an unchanged component causes no write and no
            // alert resolution.
            var changed = component.InstalledDate != installedDate ||
                component.InstalledOdo != installedOdo ||
                component.Source != source;

            if (!changed)
            {
                return;
            }

            component.InstalledDate = installedDate;
            component.InstalledOdo = installedOdo;
            component.Source = source;
            component.UpdateCommonInt(userId, userName);
            await _componentRepository.UpdateAsync(component);

            // Alerts are resolved only after the changed installation data has been saved.
            await ResolveOpenAlertsAsync(componentId, userId, userName);
        }

        /// <summary>
        /// Collects distinct ids from Rotate links with a positive component id; ids with no
        /// matching component simply do not appear in the loaded list.
        /// </summary>
        private async Task<BaseResult> ApplyRotationsAsync(
            TruckMaintenance maintenance,
            List<TruckMaintLink> newRotateLinks,
            int userId,
            string userName)
        {
            var result = new BaseResult { Result = Result.Success };
            var componentIds = (newRotateLinks ?? new List<TruckMaintLink>())
                .Where(x => x.ActionType == MaintenanceActionType.Rotate && x.TruckComponentId > 0)
                .Select(x => x.TruckComponentId!.Value)
                .Distinct()
                .ToList();

            if (!componentIds.Any())
            {
                return result;
            }

            var components = await _componentRepository.Query()
                .Where(x => componentIds.Contains(x.Id))
                .ToListAsync();

            // A single component on a different truck rejects the whole rotation before any
            // position is swapped.
            var outsideTruck = components.Where(x => x.TruckId != maintenance.TruckId).ToList();
            if (outsideTruck.Any())
            {
                result.Result = Result.Recheck;
                result.Message = "Có bộ phận được đánh dấu đảo vị trí không thuộc xe của lần bảo dưỡng này.";
                return result;
            }

            // Rotation works per component type, and each type group must hold exactly two
            // components. For example, three rotated components of one type return Recheck with
            // the count 3.
            foreach (var group in components.GroupBy(x => x.ComponentTypeId))
            {
                var pair = group.OrderBy(x => x.Id).ToList();
                if (pair.Count != 2)
                {
                    result.Result = Result.Recheck;
                    result.Message = $"Đảo vị trí cần đúng hai bộ phận cùng loại trên cùng xe, đang có {pair.Count}.";
                    return result;
                }

                var first = pair[0];
                var second = pair[1];
                // Two components already in the same position cannot be swapped.
                if (first.Position == second.Position)
                {
                    result.Result = Result.Recheck;
                    result.Message = "Hai bộ phận đảo vị trí đang ở cùng một vị trí.";
                    return result;
                }

                await SwapPositionsAsync(first, second, userId, userName);
            }

            return result;
        }

        /// <summary>
        /// Swaps in three saved updates and parks the first component at None, so no saved step
        /// leaves both components in one position. With first at A and second at B, the steps give
        /// None/B, then None/A, then B/A.
        /// </summary>
        private async Task SwapPositionsAsync(TruckComponent first, TruckComponent second, int userId, string userName)
        {
            var firstPosition = first.Position;
            var secondPosition = second.Position;

            first.Position = ComponentPosition.None;
            first.UpdateCommonInt(userId, userName);
            await _componentRepository.UpdateAsync(first);

            second.Position = firstPosition;
            second.UpdateCommonInt(userId, userName);
            await _componentRepository.UpdateAsync(second);

            first.Position = secondPosition;
            first.UpdateCommonInt(userId, userName);
            await _componentRepository.UpdateAsync(first);
        }

        private async Task ResolveOpenAlertsAsync(int componentId, int userId, string userName)
        {
            var alerts = await _alertRepository.Query()
                .Where(x => x.TruckComponentId == componentId && x.ResolvedAt == null)
                .ToListAsync();
            // Nothing is written when the component has no open alerts.
            if (!alerts.Any())
            {
                return;
            }

            // Every open alert gets the same resolution time, and all of them are saved in one
            // batch update.
            var now = DateTimeHelper.CurrentTime();
            foreach (var alert in alerts)
            {
                alert.ResolvedAt = now;
                alert.UpdateCommonInt(userId, userName);
            }

            await _alertRepository.UpdateAsync(alerts);
        }
    }
}

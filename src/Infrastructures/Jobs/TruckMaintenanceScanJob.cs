/*
 * Runs one maintenance scan over truck components and returns the counts in a
 * MaintenanceScanResult. Execute first resolves every open alert whose component is not active. It
 * then bulk-loads the trucks, component types, current odometer readings, thresholds and
 * notification switch for the active components. Each component with a known truck is evaluated:
 * open alerts at a different level are resolved, an alert at the evaluated level is reused or
 * inserted, and a notice goes out only if the switch is on and that alert has no NotifiedAt. The
 * two static helpers build the component name and remaining text carried by the notice.
 */
using Soldevel.BackEnd.Infrastructures.Services.Trucks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job Hangfire: quét toàn bộ bộ phận đang hoạt động, tạo cảnh báo bảo dưỡng khi bộ phận xuống cấp
/// rồi gửi thông báo khi công tắc gửi đang bật.
/// </summary>
public class TruckMaintenanceScanJob
{
    private readonly IRepository<TruckComponent> _componentRepository;
    private readonly IRepository<TruckComponentType> _componentTypeRepository;
    private readonly IRepository<TruckComponentAlert> _alertRepository;
    private readonly IRepository<Truck> _truckRepository;
    private readonly ITruckOdoService _truckOdoService;
    private readonly ITruckMaintenanceSettings _settings;
    private readonly IComponentConditionEvaluator _evaluator;
    private readonly ITruckMaintenanceNotifier _notifier;
    private readonly ILogger<TruckMaintenanceScanJob> _logger;

    public TruckMaintenanceScanJob(
        IRepository<TruckComponent> componentRepository,
        IRepository<TruckComponentType> componentTypeRepository,
        IRepository<TruckComponentAlert> alertRepository,
        IRepository<Truck> truckRepository,
        ITruckOdoService truckOdoService,
        ITruckMaintenanceSettings settings,
        IComponentConditionEvaluator evaluator,
        ITruckMaintenanceNotifier notifier,
        ILogger<TruckMaintenanceScanJob> logger)
    {
        _componentRepository = componentRepository;
        _componentTypeRepository = componentTypeRepository;
        _alertRepository = alertRepository;
        _truckRepository = truckRepository;
        _truckOdoService = truckOdoService;
        _settings = settings;
        _evaluator = evaluator;
        _notifier = notifier;
        _logger = logger;
    }

    /// <summary>
    /// Đóng cảnh báo mồ côi (bộ phận không còn hoạt động), sau đó đánh giá từng bộ phận đang lắp
    /// để mở, đóng và gửi thông báo cảnh báo.
    /// </summary>
    public async Task<MaintenanceScanResult> Execute()
    {
        var result = new MaintenanceScanResult();
        // One timestamp is taken per run, so every alert resolved, created or notified in this run
        // gets the same time.
        var now = DateTimeHelper.CurrentTime();

        var activeComponents = await _componentRepository.Query()
            .Where(x => x.IsActive)
            .ToListAsync();

        var componentIds = activeComponents.Select(x => x.Id).ToList();
        // The component id list comes from active components only, so this picks up open alerts
        // for inactive or removed components. When there are no active components the list is
        // empty and every open alert is resolved.
        var openAlerts = await _alertRepository.Query()
            .Where(x => x.ResolvedAt == null && !componentIds.Contains(x.TruckComponentId))
            .ToListAsync();

        foreach (var orphan in openAlerts)
        {
            orphan.ResolvedAt = now;
            orphan.UpdateCommonInt();
            await _alertRepository.UpdateAsync(orphan);
            result.AlertsResolved++;
        }

        // The early return comes after the orphan pass, so orphans are still closed even when
        // there is nothing to evaluate.
        if (!activeComponents.Any())
        {
            _logger.LogInformation(
                "[TruckMaintenanceScanJob] Không có bộ phận nào đang lắp, bỏ qua lượt quét (đã đóng {Orphans} cảnh báo mồ côi).",
                openAlerts.Count);
            return result;
        }

        var truckIds = activeComponents.Select(x => x.TruckId).Distinct().ToList();
        var trucksById = await _truckRepository.Query()
            .Where(x => truckIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id);

        var typeIds = activeComponents.Select(x => x.ComponentTypeId).Distinct().ToList();
        var typesById = await _componentTypeRepository.Query()
            .Where(x => typeIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id);

        // Odometer readings, thresholds and the notification switch are each read once here and
        // shared by every component in the loop.
        var odoByTruckId = await _truckOdoService.GetCurrentOdoAsync(truckIds);
        var thresholds = await _settings.GetThresholdsAsync();
        result.NotificationEnabled = await _settings.IsNotificationEnabledAsync();

        // Open alerts for active components are loaded in a single query and then filtered in
        // memory per component.
        var openAlertsList = await _alertRepository.Query()
            .Where(x => componentIds.Contains(x.TruckComponentId) && x.ResolvedAt == null)
            .ToListAsync();

        foreach (var component in activeComponents)
        {
            // A component whose truck row is missing is skipped and not counted. Its open alerts
            // are neither resolved nor created in this run.
            if (!trucksById.TryGetValue(component.TruckId, out var truck))
                continue;

            result.ComponentsScanned++;

            // A missing type leaves componentType null. BuildComponentName then falls back to its
            // generic name.
            typesById.TryGetValue(component.ComponentTypeId, out var componentType);
            odoByTruckId.TryGetValue(component.TruckId, out var odo);
            // A truck with no odometer entry gets an empty TruckOdoInfo, so the input is never
            // built with a null odo.
            odo ??= new TruckOdoInfo();

            // The last argument tells the evaluator whether the truck's operating status is
            // Disabled.
            var input = ComponentConditionInput.From(
                component,
                componentType,
                odo,
                thresholds,
                truck.OperatingStatus == Lada.Framework.Data.Enums.OperatingStatus.Disabled);

            var condition = _evaluator.Evaluate(input, now);

            var currentAlerts = openAlertsList
                .Where(x => x.TruckComponentId == component.Id)
                .ToList();

            // When the evaluation has no level, all current open alerts are resolved. Otherwise
            // only alerts at a different level are resolved. For example, a Warning alert is
            // closed when the component now evaluates as Overdue.
            var obsolete = currentAlerts
                .Where(x => condition.Level == null || x.Level != condition.Level.Value)
                .ToList();

            foreach (var alert in obsolete)
            {
                alert.ResolvedAt = now;
                alert.UpdateCommonInt();
                await _alertRepository.UpdateAsync(alert);
                result.AlertsResolved++;
            }

            // A component with no level keeps no open alert and sends nothing.
            if (condition.Level == null)
                continue;

            // An existing open alert at the same level is reused. This keeps one alert per level
            // open across runs instead of inserting a new one each time.
            var alert2 = currentAlerts.FirstOrDefault(x => x.Level == condition.Level.Value);
            if (alert2 == null)
            {
                // Snapshot km and days are recorded only when the alert is created. A reused alert
                // keeps its original snapshot.
                alert2 = new TruckComponentAlert
                {
                    TruckComponentId = component.Id,
                    TruckId = component.TruckId,
                    Level = condition.Level.Value,
                    TriggeredDate = now,
                    SnapshotKmUsed = condition.KmUsed,
                    SnapshotDaysUsed = condition.DaysUsed
                };
                alert2.UpdateCommonInt();
                await _alertRepository.InsertAsync(alert2);
                result.AlertsCreated++;
            }

            // NotifiedAt makes sending one-off per alert. If the switch is off, the alert stays
            // unnotified and can still be sent on a later run once the switch is on.
            if (!result.NotificationEnabled || alert2.NotifiedAt != null)
                continue;

            var notice = new MaintenanceAlertNotice
            {
                TruckId = truck.Id,
                LicensePlate = truck.LicensePlate,
                AgencyId = truck.AgencyId,
                CurrentDriverId = truck.CurrentDriverId,
                ComponentName = BuildComponentName(componentType, component.Position),
                Level = condition.Level.Value,
                RemainingText = BuildRemainingText(condition)
            };

            // NotifiedAt is set only when the notifier reports at least one delivery. A zero count
            // leaves the alert eligible for retry on the next run.
            var notifyCount = await _notifier.NotifyAsync(notice);
            if (notifyCount > 0)
            {
                alert2.NotifiedAt = now;
                alert2.UpdateCommonInt();
                await _alertRepository.UpdateAsync(alert2);
                result.AlertsNotified++;
            }
        }

        _logger.LogInformation(
            "[TruckMaintenanceScanJob] Quét {Scanned} bộ phận: tạo {Created} cảnh báo, đóng {Resolved}, gửi {Notified} (công tắc gửi: {Enabled}).",
            result.ComponentsScanned,
            result.AlertsCreated,
            result.AlertsResolved,
            result.AlertsNotified,
            result.NotificationEnabled);

        return result;
    }

    public static string BuildComponentName(TruckComponentType? componentType, Lada.Framework.Data.Enums.ComponentPosition position)
    {
        // When a position is set, its enum description is appended in parentheses, for example
        // "Name (description)".
        var name = componentType?.Name ?? "Bộ phận";
        if (position != Lada.Framework.Data.Enums.ComponentPosition.None)
        {
            return $"{name} ({Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(position)})";
        }

        return name;
    }

    public static string BuildRemainingText(ComponentConditionResult? condition)
    {
        // A null condition yields an empty string rather than throwing.
        if (condition == null)
            return string.Empty;

        if (condition.Level == Lada.Framework.Data.Enums.ComponentAlertLevel.Unknown)
            return "chưa rõ (xe thiếu dữ liệu ODO mới)";

        // In overdue mode only remaining values of zero or less are used. Otherwise only positive
        // remaining values are used.
        var isOverdue = condition.Level == Lada.Framework.Data.Enums.ComponentAlertLevel.Overdue;

        var parts = new List<(int Magnitude, string Display)>();
        if (condition.KmTrackable && condition.KmRemaining.HasValue)
        {
            // Zero remaining counts as overdue. With the level at Warning and KmRemaining at 0,
            // the km part is dropped.
            var inTargetSign = condition.KmRemaining.Value <= 0;
            if (inTargetSign == isOverdue)
            {
                var magnitude = Math.Abs(condition.KmRemaining.Value);
                parts.Add((magnitude, $"{magnitude:N0} km"));
            }
        }

        if (condition.TimeTrackable && condition.DaysRemaining.HasValue)
        {
            var inTargetSign = condition.DaysRemaining.Value <= 0;
            if (inTargetSign == isOverdue)
            {
                var magnitude = Math.Abs(condition.DaysRemaining.Value);
                // Day magnitudes are scaled by 170 before being ranked against km magnitudes. Only
                // the display text keeps the raw day count.
                parts.Add((magnitude * 170, $"{magnitude} ngày"));
            }
        }

        // If neither measure matches the level's sign, a generic due or overdue phrase is
        // returned.
        if (!parts.Any())
            return isOverdue ? "đã quá hạn" : "sắp đến hạn";

        // The entry with the smallest weighted magnitude wins. With 400 km and 3 days remaining,
        // the weights are 400 and 510, so the result is "400 km".
        return parts.OrderBy(x => x.Magnitude).First().Display;
    }
}

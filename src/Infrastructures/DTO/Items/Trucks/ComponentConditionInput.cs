using Lada.Framework.Data.Domains.Trucks;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

/// <summary>
/// What the condition evaluator needs to judge one component: its install point, the lifespan in
/// force (the component's override, else its type's default), the truck's current odometer and
/// the warning thresholds (the type's own, else the settings').
/// </summary>
public class ComponentConditionInput
{
    public DateTimeOffset InstalledDate { get; set; }
    public int? InstalledOdo { get; set; }
    public int? EffectiveLifespanKm { get; set; }
    public int? EffectiveLifespanMonths { get; set; }
    public int? CurrentOdo { get; set; }
    public int? OdoAgeInDays { get; set; }
    public int WarnBeforeKm { get; set; }
    public int WarnBeforeDays { get; set; }
    public int StaleOdoDays { get; set; }
    /// <summary>A retired (or disabled) truck raises no alert.</summary>
    public bool IsRetired { get; set; }

    public static ComponentConditionInput From(TruckComponent component, TruckComponentType? type,
        TruckOdoInfo odo, TruckMaintenanceThresholds thresholds, bool retired)
    {
        return new ComponentConditionInput
        {
            InstalledDate = component.InstalledDate,
            InstalledOdo = component.InstalledOdo,
            EffectiveLifespanKm = component.LifespanKmOverride ?? type?.DefaultLifespanKm,
            EffectiveLifespanMonths = component.LifespanMonthsOverride ?? type?.DefaultLifespanMonths,
            CurrentOdo = odo?.Odo,
            OdoAgeInDays = odo?.AgeInDays,
            WarnBeforeKm = type?.WarnBeforeKm ?? thresholds?.WarnBeforeKm ?? 0,
            WarnBeforeDays = type?.WarnBeforeDays ?? thresholds?.WarnBeforeDays ?? 0,
            StaleOdoDays = thresholds?.StaleOdoDays ?? 0,
            IsRetired = retired
        };
    }
}

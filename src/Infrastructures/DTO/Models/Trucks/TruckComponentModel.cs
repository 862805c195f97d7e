/*
 * Describes one component installed on a truck, with an optional install point and optional
 * lifespan overrides for that component.
 */
using System;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

public class TruckComponentModel : BaseModel<int>
{
    public int TruckId { get; set; }

    public int ComponentTypeId { get; set; }

    /// <summary>
    /// 0=none, 1=L, 2=R, 3=N/A.
    /// </summary>
    public int Position { get; set; }

    /// <summary>
    /// Defaults to true, so a new component is active unless the request says otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTimeOffset? InstalledDate { get; set; }

    public int? InstalledOdo { get; set; }

    /// <summary>
    /// 1=BaselinedFromMaintLog, 2=Manual.
    /// </summary>
    public int Source { get; set; }

    public int? LifespanKmOverride { get; set; }

    public int? LifespanMonthsOverride { get; set; }

    public string Note { get; set; }
}

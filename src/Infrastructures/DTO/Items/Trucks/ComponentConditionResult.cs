using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

/// <summary>
/// A component's wear as of one moment. Level null means healthy (no alert).
/// </summary>
public class ComponentConditionResult
{
    public ComponentAlertLevel? Level { get; set; }
    /// <summary>The km lifespan applies: it is set and the install odometer is known.</summary>
    public bool KmTrackable { get; set; }
    /// <summary>The time lifespan applies.</summary>
    public bool TimeTrackable { get; set; }
    public int? KmUsed { get; set; }
    public int? KmRemaining { get; set; }
    public int? DaysUsed { get; set; }
    public int? DaysRemaining { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public decimal? KmPercent { get; set; }
    public decimal? TimePercent { get; set; }
    /// <summary>The larger of KmPercent and TimePercent.</summary>
    public decimal? UsagePercent { get; set; }
    public string? Note { get; set; }
}

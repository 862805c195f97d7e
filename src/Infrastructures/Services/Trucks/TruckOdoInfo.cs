namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Current odometer information of a truck.
/// </summary>
public class TruckOdoInfo
{
    /// <summary>Odometer (km), <c>null</c> when unknown.</summary>
    public int? Odo { get; set; }

    /// <summary>Time the odometer value was recorded.</summary>
    public DateTimeOffset? RecordedAt { get; set; }

    /// <summary>Age of the reading in days.</summary>
    public int? AgeInDays { get; set; }

    /// <summary>Source of the value.</summary>
    public string Source { get; set; } = "None";

    /// <summary>True when <see cref="Odo"/> has a value.</summary>
    public bool HasData => Odo.HasValue;
}

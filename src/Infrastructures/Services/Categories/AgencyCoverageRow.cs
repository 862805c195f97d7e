namespace Soldevel.BackEnd.Infrastructures.Services.Categories;

/// <summary>
/// Model nội bộ cho Agency + Location join.
/// </summary>
internal class AgencyCoverageRow
{
    /// <summary>
    /// Code and name stay empty strings, not null, when the branch lookup misses.
    /// </summary>
    public string? AgencyCode { get; set; }
    public string? AgencyName { get; set; }
    public string? CityName { get; set; }
    public string? WardName { get; set; }
    public string? LocationType { get; set; }
    /// <summary>
    /// Value as stored on the ward location; the sheet shows it with thousands separators.
    /// </summary>
    public decimal Surcharge { get; set; }
}

/*
 * Lists the joins an analytics query can add, with None as the zero default.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public enum AnalyticsJoin
{
    None = 0,
    SourceAgency = 1,
    DestAgency = 2,
    Agency = 3,
    Vehicle = 4
}

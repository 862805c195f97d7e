/*
 * Turns the numeric id of a customer, staff member, driver or vehicle into a string code, keyed by
 * kind.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public enum AnalyticsCodeKind
{
    Customer,
    Staff,
    Driver,
    Vehicle
}

public interface IAnalyticsCodeHasher
{
    string Hash(AnalyticsCodeKind kind, long id);
}

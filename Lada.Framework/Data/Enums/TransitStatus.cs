namespace Lada.Framework.Data.Enums;

/// <summary>
/// Whether a tracking step moves the order through a transit office: OrderIn when dispatch hands
/// it to the transit office (AssignTransit), None for a plain step.
/// </summary>
public enum TransitStatus
{
    None = 0,
    OrderIn = 1,
    OrderOut = 2,
}

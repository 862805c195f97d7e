namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a statement import.
/// </summary>
public enum ImportStatus
{
    Pending = 0,
    Processing = 1,
    Completed = 2,
    PartiallyCompleted = 3,
    Failed = 4,
}

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of an income.
/// </summary>
public enum IncomeStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    PaidToUser = 3,
}

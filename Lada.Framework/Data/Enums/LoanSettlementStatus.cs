namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a loan settlement.
/// </summary>
public enum LoanSettlementStatus
{
    Pending = 0,
    Completed = 1,
    Cancelled = 2,
}

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a wallet transaction.
/// </summary>
public enum TransactionStatus
{
    Pending = 0,
    Completed = 1,
    Cancelled = 2,
}

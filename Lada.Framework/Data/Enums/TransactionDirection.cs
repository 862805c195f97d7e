namespace Lada.Framework.Data.Enums;

/// <summary>
/// Whether a wallet transaction adds money to the wallet (in) or takes it out (out); the other names are the same two values.
/// </summary>
public enum TransactionDirection
{
    In = 1,
    Income = In,
    Credit = In,
    Up = In,
    Received = In,
    Out = 2,
    Expense = Out,
    Debit = Out,
    Down = Out,
    Used = Out,
}

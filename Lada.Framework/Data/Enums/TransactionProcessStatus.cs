namespace Lada.Framework.Data.Enums;

/// <summary>
/// How far a bank statement line has been processed.
/// </summary>
public enum TransactionProcessStatus
{
    NotProcessed = 0,
    Imported = 1,
    Matched = 2,
}

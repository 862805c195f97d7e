namespace Lada.Framework.Data.Enums;

/// <summary>
/// The five ledger categories of the chart of accounts.
/// </summary>
public enum AccountCategory
{
    Asset = 1,
    Liability = 2,
    Equity = 3,
    Revenue = 4,
    Expense = 5,
}

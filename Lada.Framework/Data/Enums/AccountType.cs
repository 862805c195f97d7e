namespace Lada.Framework.Data.Enums;

/// <summary>
/// Whether an account of the chart holds assets or liabilities.
/// </summary>
public enum AccountType
{
    Asset = 1,
    Liability = 2,
}

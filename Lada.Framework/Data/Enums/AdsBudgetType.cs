namespace Lada.Framework.Data.Enums;

public enum AdsBudgetType
{
    Unknown = 0,
    Daily = 1,
    Total = 2,
}

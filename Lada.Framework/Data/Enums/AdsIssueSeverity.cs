namespace Lada.Framework.Data.Enums;

public enum AdsIssueSeverity
{
    Error = 1,
    Warning = 2,
}

namespace Lada.Framework.Data.Enums;

/// <summary>Follow-up state of a sales lead or call.</summary>
public enum LeadStatus
{
    New = 0,
    Contacted = 1,
    Qualified = 2,
    Converted = 3,
    Lost = 4
}

namespace Lada.Framework.Data.Enums;

/// <summary>Kind of target of an internal news audience row (TargetId names it).</summary>
public enum InternalNewsAudienceKind
{
    Everyone = 0,
    AllStaff = 1,
    CompanyWide = 2,
    Agency = 3,
    AgencyType = 4,
    AgencyUnits = 5,
    AuthorAgencyType = 6,
    Unit = 7,
    Permission = 8,
    Permissions = 9,
    User = 10,
    Users = 11,
    Receiver = 12
}

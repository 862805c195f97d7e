namespace Lada.Framework.Data.Enums;

/// <summary>Who an internal news post is for, broadly.</summary>
public enum InternalNewsAudienceScope
{
    None = 0,
    All = 1,
    AllStores = 2,
    Everyone = 3,
    AllIncludingFranchise = 4,
    Internal = 5,
    StaffOnly = 6,
    LadaOnly = 7,
    FenlelixOnly = 8,
    FranchiseOnly = 9,
    Selected = 10
}

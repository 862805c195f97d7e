namespace Lada.Framework.Data.Enums.Network;

/// <summary>The portal event types under the short name the event queries use.</summary>
public static class PortalEventType
{
    public const FranchisePortalEventType SectionOpen = FranchisePortalEventType.SectionOpen;
    public const FranchisePortalEventType SectionClose = FranchisePortalEventType.SectionClose;
}

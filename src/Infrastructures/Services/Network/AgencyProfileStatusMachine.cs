/*
 * Defines which publish-status changes are allowed. CanSetStatus permits six from-to pairs, and
 * TargetsFrom lists the statuses reachable by testing every enum value against it. CanReopen
 * covers leaving Archived, which CanSetStatus never allows.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public static class AgencyProfileStatusMachine
{
    /// <summary>
    /// Any pair not listed returns false, including same-status moves and a direct Draft to
    /// Published.
    /// </summary>
    public static bool CanSetStatus(AgencyPublishStatus from, AgencyPublishStatus to) => (from, to) switch
    {
        (AgencyPublishStatus.Draft, AgencyPublishStatus.Ready) => true,
        (AgencyPublishStatus.Draft, AgencyPublishStatus.Archived) => true,
        (AgencyPublishStatus.Ready, AgencyPublishStatus.Published) => true,
        (AgencyPublishStatus.Ready, AgencyPublishStatus.Archived) => true,
        (AgencyPublishStatus.Published, AgencyPublishStatus.Ready) => true,
        (AgencyPublishStatus.Published, AgencyPublishStatus.Archived) => true,
        _ => false,
    };

    public static bool CanReopen(AgencyPublishStatus from) => from == AgencyPublishStatus.Archived;

    /// <summary>
    /// For example, from Ready this yields Published and Archived, in enum declaration order.
    /// </summary>
    public static IReadOnlyList<AgencyPublishStatus> TargetsFrom(AgencyPublishStatus from)
        => Enum.GetValues<AgencyPublishStatus>()
            .Where(to => CanSetStatus(from, to))
            .ToList();
}

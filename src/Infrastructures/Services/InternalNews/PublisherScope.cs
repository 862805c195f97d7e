/*
 * Describes what a publisher may target in the agency tree and resolves the audience scope
 * applied.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>
/// Quyết định người đăng được đi tới đâu trong cây đơn vị.
/// </summary>
public sealed record PublisherScope(
    int UserId,
    string? UserName,
    bool CanManage,
    bool CanPublishAll,
    IReadOnlySet<int> ManageableAgencyIds,
    IReadOnlySet<int>? ChildrenAgencyIds = null,
    InternalNewsAudienceScope? ForcedAudienceScope = null)
{
    public bool CanIncludeChildren(int agencyId) => CanPublishAll || (ChildrenAgencyIds?.Contains(agencyId) ?? false);

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, only managers choose, and only with publish-all or
    /// no forced scope.
    /// </summary>
    public bool CanChooseAudienceScope => CanManage && CanPublishAll || CanManage && ForcedAudienceScope == null;

    public InternalNewsAudienceScope EffectiveAudienceScope(
        InternalNewsAudienceScope? requested = null,
        InternalNewsAudienceScope? current = null)
        => (CanPublishAll ? null : ForcedAudienceScope) ?? requested ?? current ?? default;
}

/*
 * Immutable snapshot of the viewing user and their agency; IsLada needs both the Lada user type
 * and an agency type accepted by InternalNewsVisibilityResolver.IsLadaAgency.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public sealed record ViewerContext(
    int UserId,
    bool IsFounder,
    UserType UserType,
    int? PermissionId,
    int? AgencyId,
    AgencyType? AgencyType,
    IReadOnlyCollection<int> AgencyAncestorIds)
{
    public bool IsLada => UserType == UserType.Lada && InternalNewsVisibilityResolver.IsLadaAgency(AgencyType);
}

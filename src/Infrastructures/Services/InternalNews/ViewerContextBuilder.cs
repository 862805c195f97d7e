/*
 * Builds the internal-news view of a user from the user's roles, their user row and the whole
 * agency hierarchy. BuildAsync turns these into a reader context, and BuildPublisherScopeAsync
 * works out which agencies a manager may publish to and any audience the rules force. Both methods
 * read the hierarchy through LoadAgencyTreeAsync, which queries the agency table on each call.
 */
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public class ViewerContextBuilder : IViewerContextBuilder
{
    private readonly IUserRepository<User> _userRepository;
    private readonly IRepository<Agency> _agencyRepository;
    private readonly IUserRoleResolver _roleResolver;

    public ViewerContextBuilder(IUserRepository<User> userRepository, IRepository<Agency> agencyRepository, IUserRoleResolver roleResolver)
    {
        _userRepository = userRepository;
        _agencyRepository = agencyRepository;
        _roleResolver = roleResolver;
    }

    public async Task<ViewerContext> BuildAsync(int userId)
    {
        var roles = await _roleResolver.GetRolesAsync(userId);
        var viewer = await _userRepository.Query()
            .Where(u => u.Id == userId)
            .Select(u => new { u.UserType, u.PermissionId, u.AgencyId })
            .FirstOrDefaultAsync();
        var tree = await LoadAgencyTreeAsync();

        // A user id with no row still gets a context with the founder flag, typed
        // RetailerNotRegistered, with null permission and agency and no agency ids.
        return viewer is null
            ? new ViewerContext(userId, InternalNewsNavPermissions.IsFounder(roles), UserType.RetailerNotRegistered, null, null, null, Array.Empty<int>())
            : InternalNewsVisibilityResolver.CreateViewer(
                userId,
                InternalNewsNavPermissions.IsFounder(roles),
                viewer.UserType,
                viewer.PermissionId,
                viewer.AgencyId,
                tree);
    }

    public async Task<PublisherScope> BuildPublisherScopeAsync(int userId, string userName)
    {
        var roles = await _roleResolver.GetRolesAsync(userId);
        var canManage = InternalNewsNavPermissions.CanManage(roles);
        var canPublishAll = InternalNewsNavPermissions.CanPublishAll(roles);
        // Users who cannot manage return before any agency query, with both flags false and an
        // empty allowed set.
        if (!canManage)
            return new PublisherScope(userId, userName, false, false, new HashSet<int>(), null, null);

        var tree = await LoadAgencyTreeAsync();
        // If the user row is missing, FirstOrDefaultAsync yields null here, so only managed
        // agencies end up allowed.
        var ownAgencyId = await _userRepository.Query()
            .Where(u => u.Id == userId)
            .Select(u => u.AgencyId)
            .FirstOrDefaultAsync();

        var managedAgencyIds = await _agencyRepository.Query()
            .Where(a => a.ManagerId == userId)
            .Select(a => a.Id)
            .ToListAsync();

        var managedSubtreeRoots = tree.WithDescendants(managedAgencyIds);
        var allowed = new HashSet<int>(managedSubtreeRoots);
        // The own agency is added only when the tree holds it, so an id the tree lacks is never
        // allowed. For example, managing agency 5 and belonging to agency 9 allows 9 and whatever
        // WithDescendants returns for 5.
        if (ownAgencyId.HasValue && tree.Exists(ownAgencyId.Value))
            allowed.Add(ownAgencyId.Value);

        // Passes the agency type of each allowed id, so the forced scope depends on the allowed
        // set as well as canPublishAll.
        InternalNewsAudienceScope? forced = InternalNewsAudienceRules.ForcedAudienceScope(canPublishAll, allowed.Select(tree.TypeOf));

        return new PublisherScope(userId, userName, true, canPublishAll, allowed, managedSubtreeRoots, forced);
    }

    public async Task<AgencyTree> LoadAgencyTreeAsync()
    {
        var rows = await _agencyRepository.Query()
            .Select(a => new { a.Id, a.ParentId, a.AgencyType })
            .ToListAsync();
        // Hands the tree every agency as an (Id, ParentId, AgencyType) tuple from a single query.
        return new AgencyTree(rows.Select(r => (r.Id, r.ParentId, r.AgencyType)));
    }
}

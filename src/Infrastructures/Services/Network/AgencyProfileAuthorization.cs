/*
 * Decides which agency profiles a user may act on and which profile actions they hold. The
 * resolver turns a user id into an AgencyProfileScope based on the user's roles: Founder or the
 * Update role grants every agency, ManageOwn limits the user to the agency stored on their user
 * row, and any other role with the agency profile prefix grants every agency. Callers then check
 * the scope with HasRole, CanAccess or the Ensure methods, which throw
 * AgencyProfileAccessDeniedException. A scope cannot change once built.
 */
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public static class AgencyProfileRoles
{
    public const string Founder = "Founder";
    /// <summary>
    /// The resolver uses this prefix to spot any agency profile role; every entry in All starts
    /// with it, but Founder does not.
    /// </summary>
    public const string Prefix = "AgencyProfile.";
    public const string Search = "AgencyProfile.Search";
    public const string Get = "AgencyProfile.Get";
    public const string Update = "AgencyProfile.Update";
    public const string SetStatus = "AgencyProfile.SetStatus";
    public const string Close = "AgencyProfile.Close";
    public const string Reopen = "AgencyProfile.Reopen";
    public const string ChangeSlug = "AgencyProfile.ChangeSlug";
    public const string Hours = "AgencyProfile.Hours";
    public const string Routes = "AgencyProfile.Routes";
    public const string Staff = "AgencyProfile.Staff";
    public const string Media = "AgencyProfile.Media";
    public const string MediaApprove = "AgencyProfile.MediaApprove";
    public const string ChangeRequestReview = "AgencyProfile.ChangeRequestReview";
    public const string Versions = "AgencyProfile.Versions";
    public const string Restore = "AgencyProfile.Restore";
    public const string Report = "AgencyProfile.Report";
    public const string Export = "AgencyProfile.Export";
    public const string ManageOwn = "AgencyProfile.ManageOwn";

    /// <summary>
    /// Lists the 18 per-action roles; Founder and Prefix are not in it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Search, Get, Update, SetStatus, Close, Reopen, ChangeSlug, Hours, Routes, Staff, Media,
        MediaApprove, ChangeRequestReview, Versions, Restore, Report, Export, ManageOwn
    ];
}

public sealed class AgencyProfileAccessDeniedException : Exception
{
    public AgencyProfileAccessDeniedException(string message) : base(message) { }
}

public sealed class AgencyProfileWriteConflictException : Exception
{
    /// <summary>
    /// Keeps the original error as the inner exception and replaces its message with a fixed one
    /// asking the user to reload.
    /// </summary>
    public AgencyProfileWriteConflictException(Exception inner)
        : base("Hồ sơ vừa được người khác sửa cùng lúc. Tải lại rồi sửa tiếp.", inner) { }
}

public sealed class AgencyProfileScope
{
    /// <summary>
    /// Instances come only from the None, Own and All factories, so OwnAgencyId is 0 unless Kind is
    /// Own.
    /// </summary>
    private AgencyProfileScope(AgencyProfileScopeKind kind, int ownAgencyId, IReadOnlyCollection<string> roles)
    {
        Kind = kind;
        OwnAgencyId = ownAgencyId;
        Roles = roles;
    }

    public AgencyProfileScopeKind Kind { get; }
    public int OwnAgencyId { get; }
    public IReadOnlyCollection<string> Roles { get; }
    public bool IsFounder => Roles.Contains(AgencyProfileRoles.Founder);

    /// <summary>
    /// Founder passes every role check, but agency access still depends only on Kind.
    /// </summary>
    public bool HasRole(string role) => IsFounder || Roles.Contains(role);

    public bool IsOwnBranchManager => Kind == AgencyProfileScopeKind.Own && Roles.Contains(AgencyProfileRoles.ManageOwn);

    /// <summary>
    /// The id must be positive. All accepts any positive id, and None accepts none. For Own(5), an
    /// id of 5 passes, while 6 or 0 fail.
    /// </summary>
    public bool CanAccess(int agencyId) =>
        agencyId > 0 &&
        (Kind == AgencyProfileScopeKind.All || (Kind == AgencyProfileScopeKind.Own && agencyId == OwnAgencyId));

    public void EnsureCanAccess(int agencyId)
    {
        // For the None kind the message leaves out the id; otherwise it names the denied agency.
        if (!CanAccess(agencyId))
            throw new AgencyProfileAccessDeniedException(Kind == AgencyProfileScopeKind.None
                ? "Bạn không có quyền thao tác hồ sơ bưu cục."
                : $"Bạn không có quyền thao tác hồ sơ của bưu cục #{agencyId}.");
    }

    public void EnsureAny()
    {
        // Rejects only the None kind and checks no agency id.
        if (Kind == AgencyProfileScopeKind.None)
            throw new AgencyProfileAccessDeniedException("Bạn không có quyền thao tác hồ sơ bưu cục.");
    }

    public static AgencyProfileScope None(IReadOnlyCollection<string> roles) =>
        new(AgencyProfileScopeKind.None, 0, roles);

    public static AgencyProfileScope Own(int agencyId, IReadOnlyCollection<string> roles) =>
        new(AgencyProfileScopeKind.Own, agencyId, roles);

    public static AgencyProfileScope All(IReadOnlyCollection<string> roles) =>
        new(AgencyProfileScopeKind.All, 0, roles);
}

public class AgencyProfileScopeResolver : IAgencyProfileScopeResolver
{
    private readonly IUserRoleResolver _roleResolver;
    private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepository;

    public AgencyProfileScopeResolver(IUserRoleResolver roleResolver, IUserRepository<Lada.Framework.Data.Domains.Identity.User> userRepository)
    {
        _roleResolver = roleResolver;
        _userRepository = userRepository;
    }

    public async Task<AgencyProfileScope> ResolveAsync(int userId)
    {
        // Non-positive ids get a None scope with no roles, and the role resolver is never called.
        if (userId <= 0)
            return AgencyProfileScope.None([]);

        var resolvedRoles = await _roleResolver.GetRolesAsync(userId);
        // A null role result counts as having no roles.
        IReadOnlyCollection<string> roles = resolvedRoles ?? (IReadOnlyCollection<string>)Array.Empty<string>();
        // Checked before ManageOwn, so a user holding both Update and ManageOwn is not limited to
        // their own agency.
        if (roles.Contains(AgencyProfileRoles.Founder) || roles.Contains(AgencyProfileRoles.Update))
            return AgencyProfileScope.All(roles);

        if (roles.Contains(AgencyProfileRoles.ManageOwn))
        {
            // Reads only AgencyId; if no user row matches, the result is null and the scope
            // becomes None.
            var agencyId = await _userRepository.Query()
                .Where(u => u.Id == userId)
                .Select(u => u.AgencyId)
                .FirstOrDefaultAsync();
            // A null or non-positive agency gives None but keeps the roles, so HasRole still
            // answers from them.
            return agencyId.HasValue && agencyId.Value > 0
                ? AgencyProfileScope.Own(agencyId.Value, roles)
                : AgencyProfileScope.None(roles);
        }

        // Any other prefixed role, such as AgencyProfile.Get, grants every agency. The comparison
        // is ordinal, so the case must match exactly.
        return roles.Any(r => r.StartsWith(AgencyProfileRoles.Prefix, StringComparison.Ordinal))
            ? AgencyProfileScope.All(roles)
            : AgencyProfileScope.None(roles);
    }
}

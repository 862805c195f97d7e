/*
 * Turns a user's role names into on/off permission flags for the franchise portal's content and
 * access-code screens, and narrows an access-code query to the codes those roles allow. Founder or
 * Manage grants every flag in both areas. Content alone grants every content flag except
 * CanConfigure, and Sale alone grants every access flag except CanManageAll. ApplyScope reuses
 * ResolveAccess, so both must use the same role rules.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public static class FranchisePortalNavPermissions
{
    private const string Founder = "Founder";
    public const string Content = "FranchisePortal.Content";
    public const string Sale = "FranchisePortal.Sale";
    public const string Manage = "FranchisePortal.Manage";

    public static FranchisePortalContentNavFlags ResolveContent(IReadOnlyCollection<string>? roles)
    {
        // A null or empty role list yields all-false flags instead of throwing.
        if (roles is null || roles.Count == 0)
        {
            return new FranchisePortalContentNavFlags(false, false, false, false, false, false, false);
        }

        var wide = roles.Contains(Founder) || roles.Contains(Manage);
        // Example: roles ["FranchisePortal.Content"] gives wide false and canAny true, so every
        // flag is true except CanConfigure.
        var canAny = wide || roles.Contains(Content);
        return new FranchisePortalContentNavFlags(
            CanManageContent: canAny,
            CanConfigure: wide,
            CanCreate: canAny,
            CanEdit: canAny,
            CanPublish: canAny,
            CanPreview: canAny,
            CanDeleteFile: canAny);
    }

    public static FranchisePortalAccessNavFlags ResolveAccess(IReadOnlyCollection<string>? roles)
    {
        if (roles is null || roles.Count == 0)
        {
            // Roles with neither Sale, Manage nor Founder also end up all false through the checks
            // below.
            return new FranchisePortalAccessNavFlags(false, false, false, false, false);
        }

        var wide = roles.Contains(Founder) || roles.Contains(Manage);
        var canAny = wide || roles.Contains(Sale);
        return new FranchisePortalAccessNavFlags(
            CanView: canAny,
            CanCreate: canAny,
            CanManageAll: wide,
            CanEdit: canAny,
            CanSetPriceScope: canAny);
    }

    /// <summary>
    /// List kode: sales hanya lihat kode yang punya lead dengan <c>PicId</c> = pengguna; Founder/Manage semua.
    /// </summary>
    public static IQueryable<FranchisePortalAccessCode> ApplyScope(
        IQueryable<FranchisePortalAccessCode> query,
        IQueryable<FranchiseLead> leads,
        IReadOnlyCollection<string>? roles,
        int userId)
    {
        var access = ResolveAccess(roles);
        // Founder or Manage sees every code, so the query is returned unfiltered.
        if (access.CanManageAll)
        {
            return query;
        }

        if (!access.CanView || userId <= 0)
        {
            // No view right, or a non-positive userId, gives an always-empty query rather than
            // null, so callers can still compose and run it.
            return query.Where(_ => false);
        }

        // Sales users keep only codes linked to a lead whose PicId is their own id; a code whose
        // lead belongs to someone else is excluded.
        return query.Where(x => leads.Any(l => l.Id == x.FranchiseLeadId && l.PicId == userId));
    }
}

/// <summary>Flag nav untuk konten portal franchise.</summary>
public sealed record FranchisePortalContentNavFlags(
    bool CanManageContent,
    bool CanConfigure,
    bool CanCreate,
    bool CanEdit,
    bool CanPublish,
    bool CanPreview,
    bool CanDeleteFile);

/// <summary>Flag nav untuk kode akses portal franchise.</summary>
public sealed record FranchisePortalAccessNavFlags(
    bool CanView,
    bool CanCreate,
    bool CanManageAll,
    bool CanEdit,
    bool CanSetPriceScope);

/*
 * Maps a user's role names to lead-menu flags and limits lead queries to match. Founder or
 * FranchiseLead.Manage grants every flag and an unfiltered query. FranchiseLead.Search alone
 * grants view, create and edit, but only for leads whose PicId equals the user's Id. ApplyScope
 * derives its filter from Resolve, so the flags and the query scope stay consistent.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public sealed record FranchiseLeadNavFlags(
    bool CanView,
    bool CanManage,
    bool CanExport,
    bool CanAssign,
    bool CanCreate,
    bool CanEdit);

/// <summary>
/// FranchiseLead.Search may list and open rows assigned to the current user.
/// FranchiseLead.Manage or Founder is full cross-assign access, including export and assignment.
/// </summary>
public static class FranchiseLeadNavPermissions
{
    private const string Founder = "Founder";

    public const string Search = "FranchiseLead.Search";
    public const string Manage = "FranchiseLead.Manage";

    public static FranchiseLeadNavFlags Resolve(IReadOnlyCollection<string>? roles)
    {
        // If roles is null or empty, every flag is false.
        if (roles is null || roles.Count == 0)
        {
            return new FranchiseLeadNavFlags(false, false, false, false, false, false);
        }

        var manage = roles.Contains(Founder) || roles.Contains(Manage);
        var view = manage || roles.Contains(Search);

        return new FranchiseLeadNavFlags(
            CanView: view,
            CanManage: manage,
            CanExport: manage,
            CanAssign: manage,
            CanCreate: view,
            CanEdit: view);
    }

    public static IQueryable<FranchiseLead> ApplyScope(
        IQueryable<FranchiseLead> query,
        IReadOnlyCollection<string>? roles,
        int userId)
    {
        var flags = Resolve(roles);
        if (flags.CanManage)
        {
            return query;
        }

        // Users without view rights, or with a non-positive userId, get a query that matches no
        // rows rather than an exception.
        if (!flags.CanView || userId <= 0)
        {
            return query.Where(x => false);
        }

        // A user who only has Search sees just the leads assigned to them.
        return query.Where(x => x.PicId == userId);
    }
}

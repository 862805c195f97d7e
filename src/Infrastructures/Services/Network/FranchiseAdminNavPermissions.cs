/*
 * Builds the visibility flags for the franchise admin menu from a user's role names: the top menu
 * gates everything, and only when it is visible are the price and content submenus resolved by
 * their own permission classes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public sealed record FranchiseAdminNavFlags(
    bool CanView,
    FranchisePriceNavFlags Price,
    FranchisePortalContentNavFlags Content);

/// <summary>
/// Decide quem pode ver o menu <c>Franqueado</c> e cada submenu.
/// </summary>
public static class FranchiseAdminNavPermissions
{
    private const string Founder = "Founder";
    public const string Manager = "FranchisePortal.Manage";

    public static FranchiseAdminNavFlags Resolve(IReadOnlyCollection<string> roles)
    {

        // A null role list counts as no roles, and either role alone is enough, so ["Founder"]
        // shows the menu.
        var canView = roles != null &&
            (roles.Contains(Founder) || roles.Contains(Manager));
        // A hidden menu gets shared all-false submenu flags without consulting the other
        // resolvers.
        if (!canView) return new FranchiseAdminNavFlags(false, NoPrice, NoContent);

        return new FranchiseAdminNavFlags(
            true,
            FranchisePriceNavPermissions.Resolve(roles),
            FranchisePortalNavPermissions.ResolveContent(roles));
    }

    private static readonly FranchisePriceNavFlags NoPrice = new(false, false);
    private static readonly FranchisePortalContentNavFlags NoContent = new(false, false, false, false, false, false, false);
}

/*
 * Turns a user's role names into the five refill action flags; holding the Founder role grants
 * every action at once.
 */
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public static class FuelRefillNavPermissions
{
    private const string Founder = "Founder";
    public const string RoleApprove = "FuelCard.ApproveRefill";
    public const string RoleUnapprove = "FuelCard.UnapproveRefill";
    public const string RoleCreateOrUpdate = "FuelCard.CreateOrUpdateRefill";
    public const string RoleDelete = "FuelCard.DeleteRefill";
    public const string RoleExport = "FuelCard.ExportExcel";

    public static FuelRefillNavFlags Resolve(IEnumerable<string>? roles)
    {
        // Null roles give all flags false; an empty list reaches the same result through the set
        // lookups.
        if (roles == null)
            return new FuelRefillNavFlags(false, false, false, false, false);

        // Ordinal comparison makes matching case-sensitive, so "fuelcard.exportexcel" grants
        // nothing; duplicate roles collapse harmlessly.
        var granted = new HashSet<string>(roles, StringComparer.Ordinal);
        bool Has(string role) =>
            granted.Contains(Founder) || granted.Contains(role);

        // Argument order must follow the record's positional parameters: approve, unapprove, edit,
        // delete, export.
        return new FuelRefillNavFlags(
            Has(RoleApprove),
            Has(RoleUnapprove),
            Has(RoleCreateOrUpdate),
            Has(RoleDelete),
            Has(RoleExport));
    }
}

/*
 * Turns a role list and agency id into two sidebar flags: whether a matching role exists, and
 * whether viewing is allowed.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Orders;

public sealed record OrderAgencyNavFlags(bool CanView, bool HasRole);

/// <summary>Điều kiện hiện sidebar Kiểm soát ban — tách khỏi DI container / MVC.</summary>
public static class OrderAgencyNavPermissions
{
    public const string ViewRole = "Order.SearchAgency";
    private const string Founder = "Founder";

    public static OrderAgencyNavFlags Resolve(IEnumerable<string>? roles, int agencyId)
    {
        // A null role list gives false, and either role name matches regardless of case.
        var hasRole = roles?.Any(r =>
            string.Equals(r, ViewRole, StringComparison.OrdinalIgnoreCase)
            || string.Equals(r, Founder, StringComparison.OrdinalIgnoreCase)) ?? false;
        // Viewing also needs a positive agency id, so agencyId 0 with a matching role gives
        // (false, true).
        return new OrderAgencyNavFlags(hasRole && agencyId > 0, hasRole);
    }
}

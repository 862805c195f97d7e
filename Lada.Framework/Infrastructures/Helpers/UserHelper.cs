using System.Security.Claims;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Reads the signed-in user from the claims of the request. Tokens of the login carry "sub",
/// "unique_name", "email", "phone_number", "given_name" and role claims; the bearer handler may
/// have mapped them to the ClaimTypes names, and personal access tokens carry both, so each value
/// is looked up under either name.
/// </summary>
public static class UserHelper
{
    private static readonly string[] IdClaims = { ClaimTypes.NameIdentifier, "sub", "nameid", "user_id" };
    private static readonly string[] NameClaims = { ClaimTypes.Name, "unique_name", "name", "preferred_username" };
    private static readonly string[] FullNameClaims = { ClaimTypes.GivenName, "given_name" };
    private static readonly string[] EmailClaims = { ClaimTypes.Email, "email" };
    private static readonly string[] PhoneClaims = { ClaimTypes.MobilePhone, "phone_number" };
    private static readonly string[] RoleClaims = { ClaimTypes.Role, "role", "roles" };

    public static CurrentUser GetCurrentUser(this ClaimsPrincipal user)
    {
        return new CurrentUser
        {
            UserId = GetUserId(user),
            UserName = GetUsername(user),
            FullName = Find(user, FullNameClaims),
            Email = Find(user, EmailClaims),
            PhoneNumber = Find(user, PhoneClaims),
            Roles = GetRoles(user)
        };
    }

    /// <summary>
    /// The user's id, or 0 when the request is anonymous or the id is not a number.
    /// </summary>
    public static int GetUserId(this ClaimsPrincipal user)
    {
        return int.TryParse(Find(user, IdClaims), out var id) ? id : 0;
    }

    public static string GetUsername(this ClaimsPrincipal user)
    {
        return Find(user, NameClaims) ?? user?.Identity?.Name;
    }

    public static List<string> GetRoles(this ClaimsPrincipal user)
    {
        if (user == null)
        {
            return new List<string>();
        }
        return user.Claims
            .Where(c => RoleClaims.Contains(c.Type) && !string.IsNullOrEmpty(c.Value))
            .Select(c => c.Value)
            .Distinct()
            .ToList();
    }

    private static string Find(ClaimsPrincipal user, string[] types)
    {
        if (user == null)
        {
            return null;
        }
        foreach (var type in types)
        {
            var value = user.FindFirst(type)?.Value;
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        return null;
    }
}

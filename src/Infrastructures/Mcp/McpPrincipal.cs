using System.Security.Claims;
using OpenIddict.Abstractions;

namespace Soldevel.BackEnd.Infrastructures.Mcp;

/// <summary>
/// Đọc định danh, scope, client và audience từ principal của request MCP
/// (token OAuth hoặc PAT).
/// </summary>
public static class McpPrincipal
{
    /// <summary>Id người dùng từ <c>sub</c> hoặc NameIdentifier — null nếu không có hoặc không phải số.</summary>
    public static int? GetUserId(ClaimsPrincipal user)
    {
        // Prefers "sub" over NameIdentifier; a non-numeric value, such as a GUID subject, gives
        // null rather than an error.
        var raw = user.FindFirst("sub")?.Value
            ?? user.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        return int.TryParse(raw, out var id) ? id : null;
    }

    /// <summary>
    /// Falls back through name, ClaimTypes.Name and preferred_username, and returns an empty string
    /// rather than null.
    /// </summary>
    public static string GetUserName(ClaimsPrincipal user) =>
        user.FindFirst("name")?.Value
        ?? user.FindFirst(ClaimTypes.Name)?.Value
        ?? user.FindFirst("preferred_username")?.Value
        ?? string.Empty;

    /// <summary>Gộp scope từ claim <c>scope</c> (tách theo dấu cách) và scope OpenIddict.</summary>
    public static IReadOnlyCollection<string> GetScopes(ClaimsPrincipal user)
    {
        // Ordinal set: scopes from both sources are merged without duplicates, and case matters.
        var scopes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var claim in user.FindAll("scope"))
        {
            // One claim may hold several space-separated scopes; repeated spaces give no empty
            // entries.
            foreach (var scope in claim.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                scopes.Add(scope);
            }
        }

        foreach (var scope in OpenIddict.Abstractions.OpenIddictExtensions.GetScopes(user))
        {
            scopes.Add(scope);
        }

        return scopes;
    }

    /// <summary><c>pat:&lt;id&gt;</c> giữ nguyên; client OAuth thành <c>mcp:&lt;clientId&gt;</c>; không rõ thì <c>mcp</c>.</summary>
    public static string GetClient(ClaimsPrincipal user)
    {
        // The custom client claim wins over the OpenIddict presenter when both are present.
        var clientId = user.FindFirst("lada_client_id")?.Value;
        if (!string.IsNullOrEmpty(clientId))
        {
            // PAT ids keep their "pat:" prefix so log records tell PATs apart from OAuth clients;
            // any other id becomes "mcp:<id>".
            return clientId.StartsWith("pat:", StringComparison.Ordinal) ? clientId : "mcp:" + clientId;
        }

        // Only the first presenter is used when there are several.
        var presenter = OpenIddict.Abstractions.OpenIddictExtensions.GetPresenters(user).FirstOrDefault();
        if (!string.IsNullOrEmpty(presenter))
        {
            return "mcp:" + presenter;
        }

        // Bare "mcp" when the token names no client.
        return "mcp";
    }

    /// <summary>
    /// Tokens without the method claim count as OAuth.
    /// </summary>
    public static string GetAuthMethod(ClaimsPrincipal user) =>
        user.FindFirst("lada_auth_method")?.Value ?? "oauth";

    /// <summary>Audience của token, bỏ dấu <c>/</c> cuối.</summary>
    public static IReadOnlyCollection<string> GetAudiences(ClaimsPrincipal user)
    {
        // Audiences are gathered from both sources with trailing slashes removed, so they compare
        // the same way as the registry's normalized resources.
        var audiences = new HashSet<string>(StringComparer.Ordinal);
        foreach (var audience in OpenIddict.Abstractions.OpenIddictExtensions.GetAudiences(user))
        {
            audiences.Add(audience.TrimEnd('/'));
        }

        foreach (var claim in user.FindAll("aud"))
        {
            audiences.Add(claim.Value.TrimEnd('/'));
        }

        return audiences;
    }
}

namespace Soldevel.BackEnd.Infrastructures.Mcp;

/// <summary>
/// The MCP roles and scopes: a role of an MCP surface starts with its prefix (ContentStore.,
/// Analytics.), and each scope belongs to one prefix.
/// </summary>
public static class McpConstants
{
    public const string ContentStoreRolePrefix = "ContentStore.";
    public const string AnalyticsRolePrefix = "Analytics.";

    public static readonly IReadOnlyList<string> RolePrefixes = [ContentStoreRolePrefix, AnalyticsRolePrefix];

    /// <summary>The prefixes for messages: "ContentStore.* / Analytics.*".</summary>
    public static string RolePrefixesText => string.Join(" / ", RolePrefixes.Select(p => p + "*"));

    private static readonly IReadOnlyDictionary<string, string> ScopePrefixes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["content:read"] = ContentStoreRolePrefix,
        ["content:write"] = ContentStoreRolePrefix,
        ["analytics:read"] = AnalyticsRolePrefix,
    };

    /// <summary>Every scope a token may carry.</summary>
    public static IReadOnlyCollection<string> AllScopes => ScopePrefixes.Keys.ToList();

    public static bool IsMcpRole(string role) =>
        !string.IsNullOrEmpty(role) && RolePrefixes.Any(p => role.StartsWith(p, StringComparison.Ordinal));

    /// <summary>The role prefix a scope belongs to; an unknown scope gets a prefix no role starts with.</summary>
    public static string RolePrefixOfScope(string scope) =>
        ScopePrefixes.TryGetValue(scope ?? string.Empty, out var prefix) ? prefix : "\u0000";

    public static IReadOnlyList<string> ScopesOfRolePrefix(string rolePrefix) =>
        ScopePrefixes.Where(p => p.Value == rolePrefix).Select(p => p.Key).ToList();
}

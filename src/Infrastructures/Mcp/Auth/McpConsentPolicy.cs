using OpenIddict.Abstractions;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth;

/// <summary>
/// Kết quả quyết định consent cho client MCP. Scope có thể mang <b>nhiều surface cùng lúc</b>
/// (khách vừa đọc CRM vừa hỏi tài liệu DMS); <see cref="Resources"/> chính là
/// giá trị claim <c>aud</c> của access token, <see cref="Scopes"/> là allowlist cho introspection.
/// </summary>
public sealed class McpConsentDecision
{
    public IReadOnlyList<McpSurface> Surfaces { get; init; } = Array.Empty<McpSurface>();
    public IReadOnlyList<string> Resources { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();
    /// <summary>Scope client xin nhưng không thuộc các surface đã chọn (bỏ khi cấp).</summary>
    public IReadOnlyList<string> DroppedScopes { get; init; } = Array.Empty<string>();

    /// <summary>Lý do từ chối (vd Founder bị chặn); null khi cho phép.</summary>
    public string? Denial { get; init; }

    /// <summary>
    /// Tên hiển thị consent, theo thứ tự resource được chọn, nối bằng " và ".
    /// </summary>
    public string DisplayName => string.Join(" và ", Surfaces.Select(s => s.DisplayName));
}

public static class McpConsentPolicy
{
    private const string FounderRole = "Founder";

    /// <summary>
    /// Tài khoản Founder luôn bị từ chối.
    /// Không xin gì (resources rỗng) → mặc định <b>chỉ surface Content Store</b>. Resource phải thuộc
    /// <see cref="McpSurfaceRegistry"/>, nếu không thì từ chối.
    /// Với mỗi surface được chọn: tài khoản phải có <b>ít nhất một role</b> của surface đó.
    /// Scope xin được giao thoa khả năng của <b>các</b> surface đã chọn + <c>offline_access</c>;
    /// scope khác bị bỏ.
    /// Nếu không còn scope nào ngoài <c>offline_access</c> thì không cấp.
    /// </summary>
    public static McpConsentDecision Decide(
        IEnumerable<string> requestedScopes,
        IEnumerable<string> requestedResources,
        IReadOnlyCollection<string> roles,
        McpSurfaceRegistry registry)
    {
        // Founder is checked before anything else, so such accounts are refused even for an
        // unknown resource.
        if (roles.Contains(FounderRole))
        {
            return Deny("Tài khoản Founder không được cấp cho trợ lý AI (kế hoạch §7.4d) — dùng tài khoản riêng chỉ có quyền MCP.");
        }

        var resources = (requestedResources ?? Enumerable.Empty<string>())
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.Trim().TrimEnd('/'))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Only an empty or all-blank resource list falls back to Content Store; one unknown
        // resource still fails the whole request.
        if (resources.Count == 0)
        {
            resources.Add(registry.ContentStore.Resource);
        }

        var surfaces = new List<McpSurface>();
        foreach (var resource in resources)
        {
            var surface = registry.FindByResource(resource);
            if (surface == null)
            {
                return Deny($"Resource không được hỗ trợ: {resource}.");
            }

            // Two resource strings can map to one surface; it is kept once so roles and scopes are
            // not checked twice.
            if (!surfaces.Contains(surface))
            {
                surfaces.Add(surface);
            }
        }

        foreach (var surface in surfaces)
        {
            // A role matches when it starts with the surface prefix; every chosen surface needs
            // its own match, so one missing role denies all of them.
            if (!roles.Any(r => r.StartsWith(surface.RolePrefix, StringComparison.Ordinal)))
            {
                // The chosen surfaces go with the denial so the consent screen can still name
                // them.
                return Deny($"Tài khoản chưa có quyền {surface.DisplayName} ({surface.RolePrefix}*) — nhờ quản trị gán quyền rồi thử lại.", surfaces);
            }
        }

        // Scopes of all chosen surfaces are pooled, so a scope from one surface is granted even if
        // it is meaningless for another.
        var allowed = new HashSet<string>(surfaces.SelectMany(s => s.Scopes), StringComparer.Ordinal)
            {
                OpenIddictConstants.Scopes.OfflineAccess
            };
        var granted = new List<string>();
        var dropped = new List<string>();
        foreach (var scope in (requestedScopes ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.Ordinal))
        {
            if (allowed.Contains(scope))
            {
                granted.Add(scope);
            }
            else
            {
                dropped.Add(scope);
            }
        }

        // offline_access alone would issue a refresh token with no usable access, so it is
        // refused.
        if (!granted.Any(s => s != OpenIddictConstants.Scopes.OfflineAccess))
        {
            return Deny($"Yêu cầu không xin quyền nào của {string.Join(" và ", surfaces.Select(s => s.DisplayName))} " +
                        $"(cần một trong: {string.Join(", ", surfaces.SelectMany(s => s.Scopes))}).", surfaces);
        }

        return new McpConsentDecision
        {
            Surfaces = surfaces,
            Resources = surfaces.Select(s => s.Resource).ToList(),
            Scopes = granted,
            DroppedScopes = dropped
        };
    }

    private static McpConsentDecision Deny(string reason, IReadOnlyList<McpSurface>? surfaces = null) => new()
    {
        Denial = reason,
        Surfaces = surfaces ?? Array.Empty<McpSurface>()
    };
}

namespace Soldevel.BackEnd.Infrastructures.Mcp;

/// <summary>
/// Bộ phát hiện theo đường dẫn của bộ lọc MCP.
/// Không phụ thuộc routing (phải chạy trước <c>UseRouting</c>) —
/// chỉ dùng <see cref="PathString.StartsWithSegments(PathString,StringComparison)"/>
/// để khớp đúng ranh giới segment, tránh nhận nhầm <c>/mcp-xyz</c>.
/// </summary>
public sealed class McpSurface
{
    /// <summary>
    /// Selects which surface this is; the registry's Get maps Analytics to its own surface and
    /// every other kind to ContentStore.
    /// </summary>
    public required McpSurfaceKind Kind { get; init; }

    /// <summary>Đường dẫn cục bộ của mặt (vd <c>/mcp-content-store</c>) — dùng khớp request và làm Resource Indicators.</summary>
    public required string Path { get; init; }

    /// <summary>Resource Indicators (RFC 8707) đầy đủ — chính là <c>aud</c> của token cho route này.</summary>
    public required string Resource { get; init; }

    /// <summary>PRM mà <c>WWW-Authenticate</c> 401 trỏ tới: <c>{issuer}/.well-known/oauth-protected-resource{path}</c> (§17.2).</summary>
    public required string ResourceMetadataUrl { get; init; }

    /// <summary>Tiền tố role mà mặt này chấp nhận (§18.2.2 — gate mức tool).</summary>
    public required string RolePrefix { get; init; }

    /// <summary>Phạm vi mặt này cho client đòi qua PRM.</summary>
    public required IReadOnlyList<string> Scopes { get; init; }

    /// <summary>Tên hiển thị trên màn đồng ý của IdP (§17.4) — để admin thấy token cấp cho mặt nào.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Authentication scheme cục bộ dùng để challenge.</summary>
    public required string ChallengeScheme { get; init; }

    /// <summary>Policy-scheme dùng làm <c>ForwardDefaultSelector</c> của scheme này (PAT + OAuth Bearer).</summary>
    public required string PolicyScheme { get; init; }

    /// <summary>Tên authorization policy của mặt đó.</summary>
    public required string AuthorizationPolicy { get; init; }

    /// <summary>
    /// Matches on whole segments and ignores case, so "/MCP-Content-Store/x" matches
    /// "/mcp-content-store" but "/mcp-content-storex" does not.
    /// </summary>
    public bool IsPath(PathString path) =>
        path.StartsWithSegments(Path, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Registry cấu hình các MCP surface. Phát hiện đều theo đường dẫn (không
/// phụ thuộc routing) để chạy được trước <c>UseRouting</c>; resource đầy
/// đủ dùng để chọn scheme và kiểm <c>aud</c>.
/// </summary>
public sealed class McpSurfaceRegistry
{
    public McpSurfaceRegistry(
        AppSettings.ContentStoreMcpSettings contentStore,
        AppSettings.AnalyticsMcpSettings analytics)
    {
        // Both surfaces take the issuer from the content-store settings, so their metadata URLs
        // share one host.
        var issuer = contentStore.Issuer;

        // The content-store resource comes straight from settings, not from issuer plus path as
        // the analytics one does.
        ContentStore = new McpSurface
        {
            Kind = McpSurfaceKind.ContentStore,
            Path = contentStore.McpPath,
            Resource = contentStore.McpResource,
            ResourceMetadataUrl =
                $"{issuer}/.well-known/oauth-protected-resource{contentStore.McpPath}",
            RolePrefix = "ContentStore.",
            Scopes = McpConstants.ScopesOfRolePrefix("ContentStore."),
            DisplayName = "Northwind Cargo — kho nội dung AI",
            ChallengeScheme = "McpAuth",
            PolicyScheme = "ContentMcp",
            AuthorizationPolicy = "McpPolicy",
        };

        // Hai mặt ngang hàng: không trùng, không lồng — nếu lồng gate và PRM
        // của mặt này sẽ bắt nhầm request của mặt kia.
        var analyticsPath = analytics.McpPath;
        // Rejects equal or nested paths, case-insensitively: with "/mcp" and "/mcp/analytics",
        // IsMcpPath and the path match for "/mcp" would also catch every analytics request.
        if (string.Equals(analyticsPath, contentStore.McpPath, StringComparison.OrdinalIgnoreCase) ||
            analyticsPath.StartsWith(contentStore.McpPath + "/", StringComparison.OrdinalIgnoreCase) ||
            contentStore.McpPath.StartsWith(analyticsPath + "/", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"'Analytics:Path' ({analyticsPath}) phải ngang hàng với đường dẫn MCP kho nội dung " +
                $"({contentStore.McpPath}), không trùng, không lồng — gate và PRM của mặt này sẽ bắt nhầm request của mặt kia.");
        }

        Analytics = new McpSurface
        {
            Kind = McpSurfaceKind.Analytics,
            Path = analyticsPath,
            Resource = issuer + analyticsPath,
            ResourceMetadataUrl = $"{issuer}/.well-known/oauth-protected-resource{analyticsPath}",
            RolePrefix = "Analytics.",
            Scopes = McpConstants.ScopesOfRolePrefix("Analytics."),
            DisplayName = "Northwind Cargo — số liệu vận hành",
            ChallengeScheme = "AnalyticsMcpAuth",
            PolicyScheme = "AnalyticsMcp",
            AuthorizationPolicy = "AnalyticsMcpPolicy",
        };

        // The order matters: IsMcpPath and FindByResource check ContentStore first.
        All = [ContentStore, Analytics];
    }

    public McpSurface ContentStore { get; }

    public McpSurface Analytics { get; }

    public IReadOnlyList<McpSurface> All { get; }

    /// <summary>
    /// Any kind other than Analytics falls back to ContentStore, so an undefined value never
    /// throws.
    /// </summary>
    public McpSurface Get(McpSurfaceKind kind) =>
        kind == McpSurfaceKind.Analytics ? Analytics : ContentStore;

    public bool IsMcpPath(PathString path) => All.Any(s => s.IsPath(path));

    /// <summary>Tra mặt theo Resource Indicators đã nhận — null nếu không phải MCP resource nào.</summary>
    public McpSurface? FindByResource(string? resource)
    {
        // Null, empty or whitespace-only resources never match a surface.
        if (string.IsNullOrWhiteSpace(resource))
        {
            return null;
        }

        var normalized = resource.Trim().TrimEnd('/');
        return All.FirstOrDefault(s => string.Equals(s.Resource, normalized, StringComparison.Ordinal));
    }

    /// <summary>Toàn bộ scope của mọi mặt — để scope scheme PAT chấp nhận token cấp cho mặt nào (§18.2.3).</summary>
    public IReadOnlyList<string> AllScopes => All.SelectMany(s => s.Scopes).Distinct().ToList();
}

using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Mcp;

/// <summary>Ngữ cảnh gọi tool: người + client + role thật của họ + scope token.</summary>
public sealed class McpCallerContext
{
    public int UserId { get; init; }

    public string UserName { get; init; } = string.Empty;

    /// <summary>
    /// Định danh đầu-client để đi vào nhật ký: <c>mcp:&lt;clientId&gt;</c> (OAuth) hoặc
    /// <c>pat:&lt;id&gt;</c> — phân biệt được PAT với OAuth ngay ở chữ ký bản ghi.
    /// </summary>
    public string Client { get; init; } = "mcp";

    /// <summary>oauth | pat.</summary>
    public string AuthMethod { get; init; } = "oauth";

    public IReadOnlyCollection<string> Roles { get; init; } = [];

    public IReadOnlyCollection<string> Scopes { get; init; } = [];

    /// <summary>
    /// Cuts the client to 100 characters, e.g. a 130-character "mcp:&lt;id&gt;" keeps its first
    /// 100.
    /// </summary>
    public ContentActor ToActor(string? requestId) => new()
    {
        UserId = UserId,
        UserName = UserName,
        Client = Client.Length <= 100 ? Client : Client[..100],
        RequestId = requestId,
    };
}

/// <summary>
/// Lỗi gate của tool MCP — bắt ở mọi hàm tool và chuyển thành một
/// <see cref="McpToolOutcome"/> thất bại tường minh. Quy ước toàn cục:
/// không ném lỗi nghiệp vụ ra ToolError (§18.3.3).
/// </summary>
public sealed class McpToolDeniedException(
    string code,
    string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// Gate mức tool (§18.2.2): role thật của user mang token + scope tool đã cấp + identity.
/// Mọi hàm tool gọi <see cref="AuthorizeAsync"/> trước khi chạm service.
/// Role tra mới mỗi lần: đổi quyền có hiệu lực tức thì qua MCP, cùng lõi quyền.
/// Chặn Founder (§7.4d) và chặn token không role MCP nào.
/// </summary>
public sealed class McpToolGuard(IUserRoleResolver roles) : IMcpToolGuard
{
    /// <summary>
    /// The checks run in a fixed order: authentication, user id, Founder, any MCP role, a role for
    /// this tool, then scope. Each failure throws McpToolDeniedException, never another type.
    /// </summary>
    public async Task<McpCallerContext> AuthorizeAsync(
        System.Security.Claims.ClaimsPrincipal? user,
        IReadOnlyCollection<string> anyOfRoles,
        string requiredScope,
        CancellationToken cancellationToken)
    {
        if (user?.Identity?.IsAuthenticated is not true)
        {
            throw new McpToolDeniedException(
                "UNAUTHENTICATED",
                "Chưa xác thực — cần Bearer token OAuth hoặc PAT lada_cs_…");
        }

        var userId = McpPrincipal.GetUserId(user);
        if (userId is null)
        {
            throw new McpToolDeniedException("UNAUTHENTICATED", "Token không mang định danh người dùng (sub)");
        }

        // Roles come from the store on every call, not from the token, so granting or revoking a
        // role takes effect on the next call; a null result counts as no roles.
        var userRoles = await roles.GetRolesAsync(userId.Value) ?? [];

        // Founder không qua được MCP dù vào cổng: biết nhau là bỏ qua toàn bộ cơ chế cổng (§7.4d).
        if (userRoles.Contains("Founder"))
        {
            throw new McpToolDeniedException(
                "FORBIDDEN",
                "Tài khoản Founder không được dùng qua MCP (plan §7.4d) — " +
                $"cấp cho trợ lý AI một tài khoản riêng chỉ có role {McpConstants.RolePrefixesText}");
        }

        if (!userRoles.Any(McpConstants.IsMcpRole))
        {
            throw new McpToolDeniedException(
                "FORBIDDEN",
                $"Tài khoản chưa có role {McpConstants.RolePrefixesText} nào — " +
                "quản trị gán role trên màn quyền rồi thử lại");
        }

        // The user needs any one of the listed roles; an empty list denies every caller.
        if (!anyOfRoles.Any(userRoles.Contains))
        {
            // The message lists only the caller's MCP roles, so the assistant can say what is
            // missing without other roles being disclosed.
            var current = userRoles.Where(McpConstants.IsMcpRole).ToList();
            throw new McpToolDeniedException(
                "FORBIDDEN",
                $"Tool này cần role {string.Join(" hoặc ", anyOfRoles)}; " +
                $"tài khoản hiện có: {(current.Count == 0 ? "không có role MCP nào" : string.Join(", ", current))}");
        }

        var scopes = McpPrincipal.GetScopes(user);
        // The scope check is exact and ordinal, with no hierarchy: "content:write" does not stand
        // in for "content:read".
        if (!scopes.Contains(requiredScope))
        {
            var got = scopes.Count == 0 ? "không có" : string.Join(" ", scopes);
            var code = "FORBIDDEN"; throw new McpToolDeniedException(
                code,
                $"Token thiếu scope {requiredScope} (đang có: {got})");
        }

        // Roles and scopes come from this same call, so later checks see exactly what was
        // authorized here.
        return new McpCallerContext
        {
            UserId = userId.Value,
            UserName = McpPrincipal.GetUserName(user),
            Client = McpPrincipal.GetClient(user),
            AuthMethod = McpPrincipal.GetAuthMethod(user),
            Roles = userRoles,
            Scopes = scopes,
        };
    }
}

/*
 * Builds a deployment checklist snapshot from live state: configured switch values, the schema
 * version in VersionInfo, row counts of the content and OpenIddict tables, how many non-deleted
 * users hold each required role, the MCP/OAuth settings, and how the current request's client IP
 * resolves against the MCP IP allowlist. Kiem is the entry point; it awaits each private reader
 * one at a time on the shared LadaDbContext. Each reader catches its own failure, logs a warning
 * and returns a marker (-1 or a placeholder string), so one broken table or query still leaves a
 * complete report.
 */
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.Mcp;
using Soldevel.BackEnd.Infrastructures.Networking;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OpenIddict.EntityFrameworkCore.Models;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// Chốt checklist triển khai.
/// Đọc trực tiếp trạng thái thật từ cơ sở dữ liệu và cấu hình.
/// </summary>
public class ContentDeployCheckService : IContentDeployCheckService
{
    /// <summary>
    /// DemRole checks exactly these role names, and its result follows this array's order; a name
    /// with no matching Role row is reported as not existing, with 0 users.
    /// </summary>
    public static readonly string[] RoleCanCo =
    [
        "ContentStore.Search", "ContentStore.GetById",
        "ContentStore.Draft", "ContentStore.Edit",
        "ContentStore.Approve", "ContentStore.Import",
        "ContentStore.ManageAuthor", "ContentStore.ManageToken",
        "ContentStore.ManageAssets", "ContentStore.Publish",
        "Post.Publish"
    ];

    /// <summary>
    /// Kiem reads each key in this order and reports the raw value, so Switches keeps this order.
    /// </summary>
    public static readonly string[] CongTacCanXem =
    [
        "ContentStore.McpEnabled", "ContentStore.PublishEnabled",
        "ContentStore.McpIpWhitelistEnabled"
    ];

    private readonly LadaDbContext _db;
    private readonly IAppConfigService _appConfig;
    private readonly ContentStoreMcpSettings _mcpSettings;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<ContentDeployCheckService> _logger;

    public ContentDeployCheckService(
        LadaDbContext db,
        IAppConfigService appConfig,
        ContentStoreMcpSettings mcpSettings,
        IWebHostEnvironment environment,
        ILogger<ContentDeployCheckService> logger)
    {
        _db = db;
        _appConfig = appConfig;
        _mcpSettings = mcpSettings;
        _environment = environment;
        _logger = logger;
    }

    public async Task<ContentDeployCheck> Kiem(HttpContext http, CancellationToken ct = default)
    {
        var cong = new List<ContentDeploySwitch>();
        foreach (var khoa in CongTacCanXem)
        {
            cong.Add(new ContentDeploySwitch(khoa, await _appConfig.GetConfigValueAsync(khoa, "(chưa có khoá)")));
        }

        // The allowlist is parsed once here and passed to both MoTaMcp and MoTaRequest, so the
        // counts and the IsAllowed result come from the same parsed list.
        var whitelistJson = await _appConfig.GetConfigValueAsync("ContentStore.McpAllowedIps", string.Empty);
        var allowlist = new McpIpAllowlist(whitelistJson);

        // The initializer awaits DocPhienBanSchema, DemBang and DemRole in sequence; EF Core does
        // not support concurrent operations on one DbContext, so these must not be run in
        // parallel.
        return new ContentDeployCheck
        {
            CheckedAt = DateTimeOffset.Now,
            Environment = _environment.EnvironmentName,
            SchemaVersion = await DocPhienBanSchema(ct),
            Tables = await DemBang(ct),
            Roles = await DemRole(ct),
            Switches = cong,
            Mcp = MoTaMcp(_mcpSettings, allowlist),
            Request = MoTaRequest(http, allowlist)
        };
    }

    /// <summary>Mô tả cấu hình MCP/OAuth; với các khoá chỉ báo có hay không, không đưa giá trị ra.</summary>
    public static ContentDeployMcp MoTaMcp(ContentStoreMcpSettings settings, McpIpAllowlist allowlist)
    {
        // Discovery URLs are built by plain concatenation: Issuer "X" and McpPath "/p" give
        // "X/.well-known/oauth-protected-resource/p", so a trailing slash on Issuer would produce
        // a double slash.
        var issuer = settings.Issuer;
        return new ContentDeployMcp(
            settings.McpPublicUrl,
            issuer,
            settings.McpResource,
            issuer + "/.well-known/oauth-protected-resource" + settings.McpPath,
            issuer + "/.well-known/oauth-authorization-server",
            !string.IsNullOrWhiteSpace(settings.OAuth.SigningKeyPem),
            !string.IsNullOrWhiteSpace(settings.OAuth.EncryptionKey),
            settings.OAuth.AllowInsecureHttp,
            settings.OAuth.AccessTokenMinutes,
            settings.OAuth.RefreshTokenDays,
            allowlist.Count,
            allowlist.Invalid.Count,
            [.. settings.StartupWarnings]);
    }

    /// <summary>
    /// Mô tả request hiện tại: IP giải được sau proxy và IP đó có nằm trong danh sách cho phép không.
    /// </summary>
    public static ContentDeployRequest MoTaRequest(HttpContext http, McpIpAllowlist allowlist)
    {
        // The report holds the socket address, the resolved IP and the first X-Forwarded-For and
        // X-Forwarded-Proto values side by side, so it shows whether the resolver used the proxy
        // headers; a null resolved IP is still passed to IsAllowed.
        var ip = ClientIpResolver.Resolve(http);
        return new ContentDeployRequest(
            http.Request.Scheme,
            http.Request.Host.Value ?? string.Empty,
            http.Connection.RemoteIpAddress?.ToString() ?? "(không có)",
            ip?.ToString() ?? "(không giải được)",
            http.Request.Headers["X-Forwarded-For"].FirstOrDefault() ?? "(không có)",
            http.Request.Headers["X-Forwarded-Proto"].FirstOrDefault() ?? "(không có)",
            allowlist.IsAllowed(ip));
    }

    /// <summary>
    /// Phiên bản schema đọc từ bảng VersionInfo.
    /// VersionInfo rỗng nghĩa là chưa migration nào chạy, không nên hiện 0 hay -1.
    /// </summary>
    private async Task<string> DocPhienBanSchema(CancellationToken ct)
    {
        try
        {
            // A raw ADO.NET command on EF's connection needs the connection opened explicitly,
            // which is why OpenConnectionAsync runs before executing.
            await using var command = _db.Database.GetDbConnection().CreateCommand();
            command.CommandText = "SELECT MAX(Version) FROM VersionInfo";
            // CommandTimeout is in seconds, so a slow or locked VersionInfo fails after 10 seconds
            // and falls to the catch.
            command.CommandTimeout = 10;

            await _db.Database.OpenConnectionAsync(ct);
            var gia = await command.ExecuteScalarAsync(ct);
            // MAX over an empty table returns SQL NULL, which arrives as DBNull; with versions 1,
            // 5 and 12 present the result is "12".
            return gia is null || gia is DBNull ? "(VersionInfo rỗng — chưa migration nào chạy)" : gia.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Any failure, including a missing VersionInfo table, becomes a readable placeholder
            // rather than an exception.
            _logger.LogWarning(ex, "DeployCheck: không đọc được VersionInfo");
            return "(không đọc được)";
        }
    }

    private async Task<List<ContentDeployTable>> DemBang(CancellationToken ct)
    {
        // Each count goes through Dem, so a table that cannot be counted shows -1 while the others
        // are still counted in order.
        var ketQua = new List<ContentDeployTable>
        {
            new("ContentTopic", await Dem<ContentTopic>(ct)),
            new("ContentArticle", await Dem<ContentArticle>(ct)),
            new("ContentArticleVersion", await Dem<ContentArticleVersion>(ct)),
            new("ContentImage", await Dem<ContentImage>(ct)),
            new("ContentAuthor", await Dem<ContentAuthor>(ct)),
            new("ContentAccessToken", await Dem<ContentAccessToken>(ct)),
            new("ContentAuditLog", await Dem<ContentAuditLog>(ct)),
            new("ContentRunLog", await Dem<ContentRunLog>(ct))
        };

        // Bảng OpenIddict có thể chưa có; không để sập cả màn kiểm tra.
        try
        {
            // OpenIddict applications are counted separately here with their own catch, but write
            // -1 on failure to match Dem's convention.
            ketQua.Add(new ContentDeployTable("OpenIddictApplications", await _db.Set<OpenIddictEntityFrameworkCoreApplication>().CountAsync(ct)));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DeployCheck: không đếm được OpenIddictApplications");
            ketQua.Add(new ContentDeployTable("OpenIddictApplications", -1));
        }

        return ketQua;
    }

    /// <summary>-1 chỉ khi bảng không đếm được, tách biệt với "bảng có mà rỗng".</summary>
    private async Task<int> Dem<T>(CancellationToken ct) where T : class
    {
        try
        {
            return await _db.Set<T>().CountAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DeployCheck: không đếm được bảng {Bang}", typeof(T).Name);
            return -1;
        }
    }

    /// <summary>
    /// Số người trong từng role, tính cả người được cấp trực tiếp lẫn người qua nhóm quyền (PermissionRole).
    /// </summary>
    private async Task<List<ContentDeployRole>> DemRole(CancellationToken ct)
    {
        try
        {
            // Only the roles listed in RoleCanCo are loaded, with just Id and Name, for the
            // in-memory matching below.
            var role = await _db.Set<Lada.Framework.Data.Domains.Identity.Role>()
                .Where(r => r.Name != null && RoleCanCo.Contains(r.Name))
                .Select(r => new { r.Id, r.Name })
                .ToListAsync(ct);

            var roleId = role.Select(r => r.Id).ToList();

            // Direct assignments are joined to users so that soft-deleted users are left out of
            // the count.
            var trucTiep = await _db.Set<UserRole>()
                .Where(ur => roleId.Contains(ur.RoleId))
                .Join(_db.Set<Lada.Framework.Data.Domains.Identity.User>().Where(u => !u.IsDeleted),
                    ur => ur.UserId, u => u.Id,
                    (ur, u) => new { RoleId = ur.RoleId, UserId = u.Id })
                .ToListAsync(ct);

            // Links between roles and permission groups are loaded, skipping deleted links; a
            // group can belong to several roles.
            var nhomCuaRole = await _db.Set<PermissionRole>()
                .Where(pr => roleId.Contains(pr.RoleId) && !pr.IsDeleted)
                .Select(pr => new { pr.RoleId, pr.PermissionId })
                .ToListAsync(ct);

            var nhomId = nhomCuaRole.Select(x => x.PermissionId).Distinct().ToList();

            // Users reach a group through their single PermissionId; users without one, or
            // soft-deleted, are excluded.
            var nguoiTheoNhom = await _db.Set<Lada.Framework.Data.Domains.Identity.User>()
                .Where(u => !u.IsDeleted && u.PermissionId.HasValue && nhomId.Contains(u.PermissionId.Value))
                .Select(u => new { u.Id, PermissionId = u.PermissionId!.Value })
                .ToListAsync(ct);

            return RoleCanCo.Select(ten =>
            {
                var r = role.FirstOrDefault(x => x.Name == ten);
                if (r is null) return new ContentDeployRole(ten, false, 0);

                // The HashSet counts a user once even if they hold the role both directly and
                // through a group: user 7 direct plus users 7 and 9 via a group gives 2.
                var nguoi = new HashSet<int>(trucTiep.Where(x => x.RoleId == r.Id).Select(x => x.UserId));
                foreach (var nhom in nhomCuaRole.Where(x => x.RoleId == r.Id))
                {
                    foreach (var u in nguoiTheoNhom.Where(x => x.PermissionId == nhom.PermissionId))
                    {
                        nguoi.Add(u.Id);
                    }
                }

                return new ContentDeployRole(ten, true, nguoi.Count);
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DeployCheck: không đếm được role");
            // On any failure every role is reported with -1, so a failed count is distinguishable
            // from a role that exists with 0 users.
            return RoleCanCo.Select(ten => new ContentDeployRole(ten, false, -1)).ToList();
        }
    }
}

using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.Jobs;
using Soldevel.BackEnd.Infrastructures.Mcp.Analytics;
using Soldevel.BackEnd.Infrastructures.Mcp.Auth;
using Soldevel.BackEnd.Infrastructures.Mcp.Middleware;
using Soldevel.BackEnd.Infrastructures.Mcp.Tools;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Authentication;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore.Models;
using OpenIddict.Server;
using System.Security.Cryptography;

namespace Soldevel.BackEnd.Infrastructures.Mcp;

/// <summary>
/// Đăng ký hai MCP server cùng tiến trình ASP.NET Core, mỗi loại một đường dẫn /mcp
/// và một OpenIddict resource riêng để token không đi chéo vai trò.
/// </summary>
public static class McpRegister
{
    public static void RegisterContentStoreMcp(
        this IServiceCollection services,
        IConfiguration configuration,
        IWebHostEnvironment environment)
    {
        var settings = configuration
            .GetSection("ContentStore")
            .Get<ContentStoreMcpSettings>() ?? new();
        services.AddSingleton(settings);

        var analyticsSettings = AnalyticsMcpSettings.Load(configuration, environment);
        services.AddSingleton(analyticsSettings);

        // The registry is built from both settings objects and is the single source for paths,
        // schemes, scopes and resources used below.
        McpSurfaceRegistry mcpSurfaces = new(settings, analyticsSettings);
        services.AddSingleton(mcpSurfaces);

        var issuer = settings.Issuer;
        // This one flag both relaxes the login cookie's Secure policy and turns off OpenIddict's
        // transport check, so turning it on affects both.
        var allowInsecure = settings.OAuth.AllowInsecureHttp || environment.IsDevelopment();

        services.AddScoped<IMcpToolGuard, McpToolGuard>();
        services.AddScoped<IAuthorizationHandler, McpAccessHandler>();
        // Singleton: bộ đếm phải tồn tại qua mọi request trong tiến trình.
        services.AddSingleton<McpUserRateLimiter>();
        services.AddTransient<IMcpClientRegistrationService, McpClientRegistrationService>();
        RegisterAnalyticsServices(services, analyticsSettings);

        services.AddAuthentication()
            .AddCookie("ContentMcpLogin", options =>
            {
                options.Cookie.Name = "fenlelix.mcp.login";
                // The cookie is sent only under /connect. It lives 10 minutes with no sliding
                // renewal, so it covers only the login step of the authorize flow.
                options.Cookie.Path = "/connect";
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = SameSiteMode.Lax;
                options.Cookie.SecurePolicy = allowInsecure
                    ? CookieSecurePolicy.SameAsRequest
                    : CookieSecurePolicy.Always;
                options.ExpireTimeSpan = TimeSpan.FromMinutes(10);
                options.SlidingExpiration = false;
                options.LoginPath = "/connect/login";
            })
            .AddScheme<AuthenticationSchemeOptions, PatAuthenticationHandler>("ContentPat", "Token truy cập MCP", _ => { });

        // Each surface gets its own policy scheme and challenge scheme, and the names are taken
        // from the registry. Two surfaces that share a name would make the second registration
        // fail at startup.
        foreach (var surface in mcpSurfaces.All)
            AddSurfaceAuthentication(services.AddAuthentication(), surface, issuer);

        services.AddAuthorization(options =>
        {
            foreach (var surface in mcpSurfaces.All)
            {
                options.AddPolicy(surface.AuthorizationPolicy, policy =>
                {
                    // The policy names its own scheme, so a principal authenticated for one
                    // surface is not accepted by the other surface's policy on that basis alone.
                    policy.AddAuthenticationSchemes(surface.PolicyScheme);
                    policy.RequireAuthenticatedUser();
                    // McpAccessHandler, registered above as a scoped handler, decides per surface
                    // kind whether the authenticated user may use it.
                    policy.AddRequirements(new McpAccessRequirement(surface.Kind));
                });
            }
        });

        services.AddOpenIddict()
            .AddCore(options =>
            {
                options.UseEntityFrameworkCore()
                    .UseDbContext<LadaDbContext>();
                // The EF Core application entity's manager is swapped for McpApplicationManager,
                // so OpenIddict's application lookups go through it.
                options.ReplaceApplicationManager<OpenIddictEntityFrameworkCoreApplication, McpApplicationManager>();
            })
            .AddServer(options =>
            {
                // The issuer gets a trailing slash so that relative endpoint paths such as
                // connect/token resolve beneath it.
                options.SetIssuer(new Uri(issuer + "/"));
                options.SetAuthorizationEndpointUris("connect/authorize")
                    .SetTokenEndpointUris("connect/token")
                    .SetRevocationEndpointUris("connect/revoke");

                options.AllowAuthorizationCodeFlow()
                    .AllowRefreshTokenFlow()
                    .RequireProofKeyForCodeExchange();

                // Scopes and resources come from the registry, so adding a surface there also
                // exposes it to token issuance without further edits here.
                options.RegisterScopes(mcpSurfaces.AllScopes.ToArray());
                options.RegisterResources(mcpSurfaces.All.Select(s => s.Resource).ToArray());

                // Configured lifetimes are clamped. An access token setting of 0 becomes 5 minutes
                // and 2000 becomes 1440, which is one day. A refresh setting of 0 becomes 1 day
                // and 365 becomes 90 days.
                options.SetAccessTokenLifetime(
                    TimeSpan.FromMinutes(Math.Clamp(settings.OAuth.AccessTokenMinutes, 5, 1440)))
                    .SetRefreshTokenLifetime(TimeSpan.FromDays(Math.Clamp(settings.OAuth.RefreshTokenDays, 1, 90)))
                    .SetAuthorizationCodeLifetime(TimeSpan.FromMinutes(5));

                ConfigureKeys(options, settings, environment);

                options.Configure(server =>
                {
                    // After the list is cleared, only S256 remains, so a client asking for the
                    // plain PKCE method is rejected.
                    server.CodeChallengeMethods.Clear();
                    server.CodeChallengeMethods.Add(OpenIddictConstants.CodeChallengeMethods.Sha256);
                });

                var aspNetCore = options.UseAspNetCore()
                    .EnableAuthorizationEndpointPassthrough();
                // The HTTPS requirement is dropped only when insecure HTTP is allowed in config or
                // the host runs in Development, which is the same switch that relaxes the login
                // cookie.
                if (allowInsecure)
                    aspNetCore.DisableTransportSecurityRequirement();

                // Từ chối refresh token của tài khoản đã bị tắt/khoá.
                options.AddEventHandler(McpTokenRequestUserCheckHandler.Descriptor);

                // Cho client tự khám phá đăng ký động: báo document trỏ về endpoint
                // connect/register thay vì để registration_endpoint trống.
                options.AddEventHandler<OpenIddictServerEvents.HandleConfigurationRequestContext>(builder =>
                    builder.UseInlineHandler(context =>
                    {
                        // The issuer is used as configured, without a trailing slash, so a
                        // configured value that ends in "/" would yield a double slash here.
                        context.Metadata["registration_endpoint"] = issuer + "/connect/register";
                        // Clients are told to register through connect/register rather than
                        // present a client metadata URL as their id.
                        context.Metadata["client_id_metadata_document_supported"] = false;
                        return ValueTask.CompletedTask;
                    }));
            })
            .AddValidation(options =>
            {
                options.UseLocalServer();
                options.UseAspNetCore();
                // Validation accepts a token whose audience is any surface resource. Keeping roles
                // apart is left to the per-surface policy and the access requirement.
                options.AddAudiences(mcpSurfaces.All.Select(s => s.Resource).ToArray());
            });

        // Số liệu vận hành là lớp MCP thứ hai trong cùng web host.
        services.AddSingleton<AnalyticsMcpToolSet>();

        services.AddMcpServer(options =>
            {
                options.ServerInfo = new()
                {
                    Name = "fenlelix-content-store",
                    Version = "1.0.0",
                    Title = "FENLELIX Express — kho nội dung AI"
                };
                // Mô tả tool chưa đủ: mô hình còn đọc instructions một lần khi kết nối. Hai nguồn
                // này mô tả cùng một quy trình nên phải đổi cùng lúc với contract.
                options.ServerInstructions =
                    "Kho nội dung AI của FENLELIX Express (content.example). contract: 0.3 — 2026-09-13. " +
                    "Mô tả tool + chỉ dẫn này là HỢP ĐỒNG DUY NHẤT: tài liệu nào ghi khác (kể cả đặc tả " +
                    "docs/dac-ta-content-store.md) thì tin mô tả tool và báo lại cho đội phát triển. " +
                    "Quy trình một lượt viết: list_topics (queued) → list_service_pages + check_slug → " +
                    "create_article_draft cho từng đề → append_run_log. Vòng viết lại bài cũ (từ 0.3): " +
                    "list_articles status=needs_rewrite → đọc status_reason của từng dòng để biết người " +
                    "duyệt đòi sửa gì → get_article → update_article (sửa đạt thì bài tự về pending_review) " +
                    "→ append_run_log. Hàng đợi đó do NGƯỜI DUYỆT lập, không tự đánh dấu bài của người khác " +
                    "là cần viết lại. Mọi tham số viết snake_case; kết quả luôn là " +
                    "{success, data, error_code, message, errors[], warnings[], extra}. Khi success=false " +
                    "hãy đọc errors[].field/position để sửa đúng chỗ rồi gọi lại; ALREADY_EXISTS nghĩa là " +
                    "bài đã có — dùng update_article. Không bịa URL nội bộ: chỉ link tới trang từ " +
                    "list_service_pages. SỐ LIỆU: viết bài TRỌN VẸN, KHÔNG để ô chờ [[CẦN …]] (cơ chế ô " +
                    "chờ bỏ từ 2026-09-12). Số chưa chắc thì viết định tính (\"tuỳ tuyến và khối lượng\", " +
                    "\"gọi tổng đài để báo giá\") — không bịa số — rồi liệt kê thứ cần người thật xác nhận " +
                    "vào brief.data_needed; nó hiện ở tab Brief của màn duyệt. Cả bài phụ thuộc số chưa có " +
                    "thì vẫn lưu nháp, sau đó set_article_status status=needs_data kèm reason (needs_data " +
                    "là đích DUY NHẤT role ContentStore.Draft tự chuyển được; hold/rejected/needs_rewrite " +
                    "trả FORBIDDEN vì là việc của người duyệt). Ghi chú trong brief (data_needed, " +
                    "editorial_notes, audience) KHÔNG lên website nên cổng chặn chỉ cảnh báo chứ không chặn " +
                    "ở đó — cứ viết ghi chú bằng lời tự nhiên, không phải né chữ. Chuỗi [[CẦN …]] còn sót " +
                    "KHÔNG chặn đăng nữa nhưng bị XOÁ khỏi bản gửi sang website (kèm cảnh báo " +
                    "LEGACY_PLACEHOLDER trong warnings[]), nên câu chứa nó sẽ lên trang trong tình trạng " +
                    "cụt — đừng để lại.";
            })
            .WithHttpTransport(http =>
            {
                // Stateless mode rebuilds server options for each HTTP request, which is what lets
                // ConfigureSurfaceSessionAsync pick tools per endpoint.
                http.SessionMode = HttpServerSessionMode.Stateless;
                http.ConfigureSessionOptions = ConfigureSurfaceSessionAsync;
            })
            // Tên tham số tool phải snake_case (quy ước MCP), kết quả bọc cùng một envelope dùng
            // chung cho mọi tool.
            .WithTools(ContentStoreMcpTools.All());
    }

    /// <summary>
    /// Tool MCP được khám phá riêng cho từng HTTP request. Số liệu và store dùng cùng một
    /// endpoint /mcp, nên không cho số liệu xuất hiện trong danh sách của vai trò viết nháp.
    /// </summary>
    public static Task ConfigureSurfaceSessionAsync(
        HttpContext http,
        McpServerOptions options,
        CancellationToken cancellationToken)
    {
        // Endpoints mapped without McpSurfaceMetadata fail loudly here instead of exposing a
        // surface with the wrong tool list. Only the Analytics kind changes the options; every
        // other kind keeps the tools registered through WithTools.
        var kind = http.GetEndpoint()?.Metadata.GetMetadata<McpSurfaceMetadata>()?.Kind
            ?? throw new InvalidOperationException(
                $"Endpoint MCP {http.Request.Path} thiếu McpSurfaceMetadata — map bằng MapContentStoreMcp, không MapMcp trần.");
        if (kind == McpSurfaceKind.Analytics)
        {
            http.RequestServices.GetRequiredService<AnalyticsMcpToolSet>().Apply(options);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Mỗi endpoint có challenge riêng để client thấy đúng PRM/scope của nó. Policy scheme chuyển
    /// token PAT sang ContentPat, còn lại sang OpenIddict.
    /// </summary>
    private static void AddSurfaceAuthentication(
        AuthenticationBuilder builder,
        McpSurface surface,
        string issuer)
    {
        builder.AddPolicyScheme(surface.PolicyScheme, "MCP " + surface.DisplayName, options =>
        {
            options.ForwardDefaultSelector = context =>
            {
                var authorization = context.Request.Headers.Authorization.ToString();
                // Only a bearer value with the lada_cs_ prefix goes to the PAT handler, and the
                // prefix check ignores case. Everything else, including a missing header, falls
                // through to OpenIddict validation, so a request with no token still gets a
                // challenge.
                if (!authorization.StartsWith("Bearer lada_cs_", StringComparison.OrdinalIgnoreCase))
                    return "OpenIddict.Validation.AspNetCore";
                return "ContentPat";
            };
            // Challenge and forbid go to this surface's MCP scheme, so a 401 points the client at
            // this surface's own protected-resource metadata rather than the other surface's.
            options.ForwardChallenge = surface.ChallengeScheme;
            options.ForwardForbid = surface.ChallengeScheme;
        })
        .AddMcp(surface.ChallengeScheme, "MCP " + surface.DisplayName + " — PRM", options =>
        {
            // The MCP scheme does not authenticate by itself; it hands back to the policy scheme,
            // so PAT and OAuth tokens both work through either entry point.
            options.ForwardAuthenticate = surface.PolicyScheme;
            options.ResourceMetadataUri = new Uri(surface.ResourceMetadataUrl);
            options.ResourceMetadata = new ProtectedResourceMetadata
            {
                Resource = surface.Resource,
                AuthorizationServers = { new Uri(issuer + "/").AbsoluteUri },
                ResourceName = surface.DisplayName,
                ResourceDocumentation = "https://content.example"
            };
            foreach (var scope in surface.Scopes)
                options.ResourceMetadata.ScopesSupported.Add(scope);
        });
    }

    private static void RegisterAnalyticsServices(IServiceCollection services, AnalyticsMcpSettings settings)
    {
        // The hasher is built once from the key bytes loaded at startup, so changing the key needs
        // a restart.
        services.AddSingleton<IAnalyticsCodeHasher>(new AnalyticsCodeHasher(settings.CodeHashKeyBytes));
        services.AddSingleton<IAnalyticsCallLogWriter, AnalyticsCallLogWriter>();
        services.AddTransient<IAnalyticsCatalogReader, AnalyticsCatalogReader>();
        services.AddScoped<IAnalyticsDimBuilder, AnalyticsDimBuilder>();
        services.AddTransient<AnalyticsDimNightlyJob>();
        services.AddScoped<IAnalyticsShipmentFactBuilder, AnalyticsShipmentFactBuilder>();
        services.AddScoped<IAnalyticsStopFactBuilder, AnalyticsStopFactBuilder>();
        services.AddTransient<IAnalyticsPriceTableReader, AnalyticsPriceTableReader>();
        services.AddScoped<IAnalyticsFuelFactBuilder, AnalyticsFuelFactBuilder>();
        services.AddTransient<IAnalyticsFleetReader, AnalyticsFleetReader>();
        services.AddTransient<IAnalyticsDeployCheckService, AnalyticsDeployCheckService>();
        services.AddScoped<IAnalyticsHubEventFactBuilder, AnalyticsHubEventFactBuilder>();
        services.AddScoped<IAnalyticsComplaintFactBuilder, AnalyticsComplaintFactBuilder>();
        services.AddTransient<AnalyticsShipmentFactJob>();
        services.AddTransient<AnalyticsCallLogCleanupJob>();
        services.AddTransient<IAnalyticsQueryExecutor, AnalyticsQueryExecutor>();
    }

    /// <summary>
    /// Dev cho phép chạy tạm bằng khoá ephemeral (log cảnh báo, token mất hiệu lực khi khởi động
    /// lại — chấp nhận được). Production fail fast: thiếu khoá cũ là khoá ký bị sinh mới mỗi lần
    /// deploy, mọi session MCP bị đăng xuất lặng lẽ.
    /// </summary>
    private static void ConfigureKeys(
        OpenIddictServerBuilder options,
        ContentStoreMcpSettings settings,
        IWebHostEnvironment environment)
    {
        if (environment.IsProduction())
        {
            // In production both keys are required before anything else is checked. If either is
            // missing, startup stops instead of falling back to ephemeral keys.
            if (string.IsNullOrWhiteSpace(settings.OAuth.SigningKeyPem) ||
                string.IsNullOrWhiteSpace(settings.OAuth.EncryptionKey))
                throw new InvalidOperationException(
                    "Production thiếu 'ContentStore:OAuth:SigningKeyPem' và/hoặc " +
                    "'ContentStore:OAuth:EncryptionKey' — xem appsettings.example.json (khoá RSA ≥ 2048 bit PEM + khoá base64 32 byte).");
        }

        if (!string.IsNullOrWhiteSpace(settings.OAuth.SigningKeyPem))
        {
            var rsa = RSA.Create();
            rsa.ImportFromPem(settings.OAuth.SigningKeyPem);
            // The PEM is checked after import, so a 1024-bit key parses and is then refused here.
            if (rsa.KeySize < 2048)
                throw new InvalidOperationException(
                    "'ContentStore:OAuth:SigningKeyPem' phải là khoá RSA ≥ 2048 bit.");
            options.AddSigningKey(new Microsoft.IdentityModel.Tokens.RsaSecurityKey(rsa));
        }
        else
        {
            // Outside production an empty key gives only a warning. The warning is stored in
            // settings and logged later by UseContentStoreMcpGate.
            options.AddEphemeralSigningKey();
            settings.StartupWarnings.Add(
                "ContentStore:OAuth:SigningKeyPem trống — dùng khoá ký TẠM, " +
                "token OAuth mất hiệu lực khi khởi động lại.");
        }

        if (!string.IsNullOrWhiteSpace(settings.OAuth.EncryptionKey))
        {
            // Một typo trong config phải làm khởi động thất bại ngay tại đây.
            byte[] keyBytes;
            try
            {
                // Surrounding whitespace in the config value is trimmed before decoding. A 24-byte
                // key decodes to 32 base64 characters and is still refused by the length check
                // below.
                keyBytes = Convert.FromBase64String(settings.OAuth.EncryptionKey.Trim());
            }
            catch (FormatException)
            {
                throw new InvalidOperationException(
                    "'ContentStore:OAuth:EncryptionKey' phải là base64 của ≥ 32 byte (openssl rand -base64 32).");
            }
            if (keyBytes.Length < 32)
                throw new InvalidOperationException(
                    "'ContentStore:OAuth:EncryptionKey' phải dài ≥ 32 byte.");
            options.AddEncryptionKey(new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(keyBytes));
        }
        else
        {
            options.AddEphemeralEncryptionKey();
            settings.StartupWarnings.Add(
                "ContentStore:OAuth:EncryptionKey trống — dùng khoá mã hoá TẠM, " +
                "refresh token mất hiệu lực khi khởi động lại.");
        }
    }

    /// <summary>
    /// Đặt trước MapMcp: ghi cảnh báo khởi động rồi cho mọi request MCP đi qua McpGateMiddleware
    /// trước khi server tool được dựng.
    /// </summary>
    public static IApplicationBuilder UseContentStoreMcpGate(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetRequiredService<ContentStoreMcpSettings>();
        var analyticsSettings = app.ApplicationServices.GetRequiredService<AnalyticsMcpSettings>();
        var surfaces = app.ApplicationServices.GetRequiredService<McpSurfaceRegistry>();
        var logger = app.ApplicationServices.GetRequiredService<ILoggerFactory>()
            .CreateLogger("ContentStore.Mcp");
        foreach (var warning in settings.StartupWarnings.Concat(analyticsSettings.StartupWarnings))
            logger.LogWarning("{Warning}", warning);
        foreach (var surface in surfaces.All)
        {
            logger.LogInformation(
                "MCP {Surface}: resource={Resource} path={Path} prm={Prm}",
                surface.Kind,
                surface.Resource,
                surface.Path,
                surface.ResourceMetadataUrl);
        }
        logger.LogInformation(
            "MCP issuer={Issuer}; số liệu Enabled={Enabled}, đọc bằng {Connection}",
            settings.Issuer,
            analyticsSettings.Enabled,
            analyticsSettings.UsesFallbackConnection ? "FenlelixConnection (dev)" : "AnalyticsConnection");

        // The gate runs only on paths the registry reports as MCP paths, and it must come before
        // the MCP endpoints execute.
        return app.UseWhen(context => surfaces.IsMcpPath(context.Request.Path),
            branch => branch.UseMiddleware<McpGateMiddleware>());
    }

    /// <summary>
    /// Đặt SAU UseAuthorization: chỉ chạy khi principal đã xác thực, khoá theo danh tính đã
    /// phân giải để mọi PAT trỏ cùng tài khoản đếm chung.
    /// </summary>
    public static IApplicationBuilder UseContentStoreMcpUserRateLimit(this IApplicationBuilder app)
    {
        var surfaces = app.ApplicationServices.GetRequiredService<McpSurfaceRegistry>();
        // This has to run after authentication and authorization, because the limiter keys on the
        // resolved user and an earlier position would see no identity.
        return app.UseWhen(context => surfaces.IsMcpPath(context.Request.Path),
            branch => branch.UseMiddleware<McpUserRateLimitMiddleware>());
    }

    public static void MapContentStoreMcp(this IEndpointRouteBuilder endpoints)
    {
        var surfaces = endpoints.ServiceProvider.GetRequiredService<McpSurfaceRegistry>();

        // Mỗi surface một MapMcp riêng, gắn metadata, policy và rate limit của nó.
        foreach (var surface in surfaces.All)
        {
            // Each endpoint carries its kind metadata, its own authorization policy and the shared
            // McpIpPolicy IP limiter. That limiter policy must be registered elsewhere, or
            // requests fail when the endpoint runs.
            endpoints.MapMcp(surface.Path)
                .WithMetadata(new McpSurfaceMetadata(surface.Kind))
                .RequireAuthorization(surface.AuthorizationPolicy)
                .RequireRateLimiting("McpIpPolicy");
        }
    }
}

/// <summary>
/// Điểm neo để endpoint MCP cấu hình guard, limiter và tool riêng dù chạy chung host.
/// Kind không phải scope: một tài khoản nhiều vai trò vẫn không trộn hai vai trò OAuth.
/// </summary>
public sealed class McpSurfaceMetadata
{
    public McpSurfaceMetadata(McpSurfaceKind kind) => Kind = kind;

    public McpSurfaceKind Kind { get; }
}

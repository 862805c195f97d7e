/*
 * Authenticates MCP requests that carry a "Bearer lada_cs_" token. It validates the token through
 * IContentAccessTokenService and builds a principal with user, token and scope claims. Other
 * headers yield NoResult, so other schemes can still try.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth;

/// <summary>
/// Xác thực bằng Personal Access Token của content store.
/// </summary>
public sealed class PatAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IContentAccessTokenService tokens)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        // The scheme name is matched case-insensitively, so "bearer lada_cs_x" passes.
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        // Lớp MCP dùng Bearer riêng; không cho scheme khác trong ứng dụng ăn nhầm.
        var raw = header["Bearer ".Length..].Trim();
        // The prefix is matched case-sensitively. Other bearer tokens get NoResult, not Fail.
        if (!raw.StartsWith("lada_cs_", StringComparison.Ordinal))
            return AuthenticateResult.NoResult();

        // The log records the failure reason and remote IP, not the token itself.
        var validation = await tokens.Validate(raw);
        if (!validation.Success)
        {
            Logger.LogWarning("PAT từ chối: {Reason} ip={Ip}", validation.FailureReason,
                Context.Connection.RemoteIpAddress);
            return AuthenticateResult.Fail("Token không hợp lệ");
        }

        // UserName and TokenName are expected on success; the ! operators only silence nullable
        // warnings.
        var userId = validation.UserId.ToString();
        var claims = new List<Claim>
        {
            new("sub", userId),
            new(ClaimTypes.NameIdentifier, userId),
            new("name", validation.UserName!),
            new(ClaimTypes.Name, validation.UserName!),
            new("lada_client_id", $"pat:{validation.TokenId}"),
            new("lada_client_name", validation.TokenName!),
            new("lada_auth_method", "pat")
        };
        // Each granted scope becomes its own "scope" claim.
        claims.AddRange(validation.Scopes.Select(s => new Claim("scope", s)));

        // Identity.Name resolves from ClaimTypes.Name.
        var identity = new ClaimsIdentity(claims, Scheme.Name, ClaimTypes.Name, ClaimTypes.Role);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }
}

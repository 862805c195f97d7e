/*
 * Validates dynamic client registration requests for MCP and, when they pass, creates a public
 * OpenIddict application from them. RegisterAsync reads the redirect allowlist from configuration
 * and passes it to Validate. It stops on any failure that Validate returns. Otherwise it uses the
 * deduplicated redirect URIs that Validate put in its out list. It then builds a descriptor that
 * grants every registry scope and resource plus offline_access and requires PKCE, stores
 * registration metadata, creates the application, and returns a response that echoes the fixed
 * grant and response types.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.Infrastructures.Services;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using System.Security.Cryptography;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth;

/// <summary>
/// Validate một yêu cầu Dynamic Client Registration (RFC 7591) dành cho MCP:
/// redirect_uri phải thuộc allowlist, phải là public client (PKCE bắt buộc), chỉ grant/response
/// type an toàn (không implicit, không password).
/// </summary>
public static class McpClientRegistrationValidator
{
    /// <summary>
    /// The registration response echoes these arrays as the client's grant and response types,
    /// whatever the request itself listed.
    /// </summary>
    public static readonly string[] AllowedGrantTypes = { GrantTypes.AuthorizationCode, GrantTypes.RefreshToken };
    public static readonly string[] AllowedResponseTypes = { ResponseTypes.Code };

    public const string ErrorInvalidRedirectUri = "invalid_redirect_uri";
    public const string ErrorInvalidClientMetadata = "invalid_client_metadata";
    public const int ClientNameMaxLength = 100;
    public const int MaxRedirectUris = 10;

    /// <summary>
    /// Returns null when the request is acceptable and a failure outcome otherwise. Only on null
    /// does redirectUris hold the complete list, because the checks stop at the first bad URI and
    /// leave any earlier ones in it.
    /// </summary>
    public static McpClientRegistrationOutcome? Validate(
        McpClientRegistrationRequest request,
        McpRedirectAllowlist allowlist,
        out List<Uri> redirectUris)
    {
        redirectUris = [];
        if (request == null)
        {
            return McpClientRegistrationOutcome.Fail(ErrorInvalidClientMetadata, "Thiếu thân JSON đăng ký client");
        }

        if (request.RedirectUris == null || request.RedirectUris.Count == 0)
        {
            return McpClientRegistrationOutcome.Fail(ErrorInvalidRedirectUri, "redirect_uris bắt buộc và không được rỗng");
        }

        if (request.RedirectUris.Count > MaxRedirectUris)
        {
            return McpClientRegistrationOutcome.Fail(ErrorInvalidRedirectUri, $"Tối đa {MaxRedirectUris} redirect_uris");
        }

        foreach (var raw in request.RedirectUris)
        {
            // Each entry is trimmed before parsing, and a null entry fails here because TryCreate
            // receives null.
            if (!Uri.TryCreate(raw?.Trim(), UriKind.Absolute, out var uri))
            {
                return McpClientRegistrationOutcome.Fail(ErrorInvalidRedirectUri, $"redirect_uri không phải URL tuyệt đối: {raw}");
            }

            if (!allowlist.IsAllowed(uri))
            {
                return McpClientRegistrationOutcome.Fail(ErrorInvalidRedirectUri, $"redirect_uri không nằm trong danh sách được phép: {uri.AbsoluteUri}");
            }

            // Equal URIs are added only once, so a request listing the same URI twice registers a
            // single redirect URI.
            if (!redirectUris.Contains(uri))
            {
                redirectUris.Add(uri);
            }
        }

        // An absent or blank method counts as none, so a client that omits the field is treated as
        // a public client.
        var authMethod = string.IsNullOrWhiteSpace(request.TokenEndpointAuthMethod)
            ? "none"
            : request.TokenEndpointAuthMethod.Trim();
        if (authMethod != "none")
        {
            return McpClientRegistrationOutcome.Fail(ErrorInvalidClientMetadata, "Chỉ hỗ trợ public client: token_endpoint_auth_method phải là \"none\" (PKCE bắt buộc)");
        }

        // A missing grant_types or response_types list passes. A null or unlisted entry fails
        // because Contains finds no match for it.
        foreach (var grant in request.GrantTypes ?? [])
        {
            if (!AllowedGrantTypes.Contains(grant?.Trim()))
            {
                return McpClientRegistrationOutcome.Fail(ErrorInvalidClientMetadata, $"grant_type không hỗ trợ: {grant}");
            }
        }

        foreach (var response in request.ResponseTypes ?? [])
        {
            if (!AllowedResponseTypes.Contains(response?.Trim()))
            {
                return McpClientRegistrationOutcome.Fail(ErrorInvalidClientMetadata, $"response_type không hỗ trợ: {response}");
            }
        }

        return null;
    }

    /// <summary>
    /// Removes control characters, trims, falls back to a fixed name when nothing is left, and cuts
    /// the result to ClientNameMaxLength. For example, My App surrounded by spaces, a tab and a
    /// newline becomes exactly My App.
    /// </summary>
    public static string CleanClientName(string? name)
    {
        var cleaned = new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (cleaned.Length == 0)
        {
            cleaned = "Client MCP";
        }

        return cleaned.Length > ClientNameMaxLength ? cleaned[..ClientNameMaxLength] : cleaned;
    }
}

public sealed class McpClientRegistrationService(
    IOpenIddictApplicationManager applications,
    IAppConfigService config,
    McpSurfaceRegistry surfaces,
    ILogger<McpClientRegistrationService> logger) : IMcpClientRegistrationService
{
    public async Task<McpClientRegistrationOutcome> RegisterAsync(
        McpClientRegistrationRequest request,
        string remoteIp,
        CancellationToken cancellationToken)
    {
        // The second argument is the default allowlist string handed to the config lookup, and
        // McpRedirectAllowlist is built from whatever raw value comes back.
        var raw = await config.GetConfigValueAsync(
            "ContentStore.McpRedirectAllowlist",
            "https://claude.ai/api/mcp/auth_callback;http://127.0.0.1/*;http://localhost/*");
        var allowlist = new McpRedirectAllowlist(raw);

        var failure = McpClientRegistrationValidator.Validate(request, allowlist, out var redirectUris);
        if (failure != null)
        {
            logger.LogWarning("DCR từ chối từ {Ip}: {Error} — {Description}", remoteIp, failure.Error, failure.ErrorDescription);
            return failure;
        }

        var clientName = McpClientRegistrationValidator.CleanClientName(request.ClientName);
        // 24 random bytes give 32 Base64 characters with no padding, so TrimEnd changes nothing
        // here. Replacing + and / makes the id URL-safe, giving a 36-character id including the
        // prefix.
        var clientId = "mcp_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

        // Any https redirect makes the application Web, otherwise it is Native, and the response
        // repeats the same choice.
        var anyHttps = redirectUris.Any(u => u.Scheme == Uri.UriSchemeHttps);
        var issuedAt = DateTimeOffset.UtcNow;

        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = clientId,
            ClientType = ClientTypes.Public,
            ConsentType = ConsentTypes.Explicit,
            ApplicationType = anyHttps ? ApplicationTypes.Web : ApplicationTypes.Native,
            DisplayName = clientName
        };
        foreach (var uri in redirectUris)
        {
            descriptor.RedirectUris.Add(uri);
        }

        // Đủ permission cho mọi resource; phần xin quyền tại /authorize vẫn qua
        // McpConsentPolicy.Decide (kiểm role theo resource + scope).
        descriptor.Permissions.Add(Permissions.Endpoints.Authorization);
        descriptor.Permissions.Add(Permissions.Endpoints.Token);
        descriptor.Permissions.Add(Permissions.Endpoints.Revocation);
        descriptor.Permissions.Add(Permissions.GrantTypes.AuthorizationCode);
        descriptor.Permissions.Add(Permissions.GrantTypes.RefreshToken);
        descriptor.Permissions.Add(Permissions.ResponseTypes.Code);
        // The client may request every scope and every resource in the registry plus
        // offline_access. The response's Scope field lists the same scopes.
        foreach (var scope in surfaces.AllScopes)
        {
            descriptor.Permissions.Add(Permissions.Prefixes.Scope + scope);
        }
        descriptor.Permissions.Add(Permissions.Prefixes.Scope + Scopes.OfflineAccess);
        foreach (var surface in surfaces.All)
        {
            descriptor.Permissions.Add(Permissions.Prefixes.Resource + surface.Resource);
        }

        // Requires PKCE for this client, matching the public-client rule that Validate enforces.
        descriptor.Requirements.Add(Requirements.Features.ProofKeyForCodeExchange);

        // Registration metadata (issue time, caller IP and the software fields from the request)
        // is kept as a JSON property on the application.
        descriptor.Properties["dcr"] = System.Text.Json.JsonSerializer.SerializeToElement(new
        {
            IssuedAt = issuedAt,
            Ip = remoteIp,
            request.SoftwareId,
            request.SoftwareVersion,
            request.ClientUri
        });

        await applications.CreateAsync(descriptor, cancellationToken);
        logger.LogInformation(
            "DCR tạo client {ClientId} \"{ClientName}\" từ {Ip}, redirect: {Redirects}",
            clientId, clientName, remoteIp, string.Join(" ", redirectUris.Select(u => u.AbsoluteUri)));

        return new McpClientRegistrationOutcome
        {
            Success = true,
            Response = new McpClientRegistrationResponse
            {
                ClientId = clientId,
                ClientIdIssuedAt = issuedAt.ToUnixTimeSeconds(),
                ClientName = clientName,
                RedirectUris = redirectUris.Select(u => u.AbsoluteUri).ToList(),
                GrantTypes = McpClientRegistrationValidator.AllowedGrantTypes.ToList(),
                ResponseTypes = McpClientRegistrationValidator.AllowedResponseTypes.ToList(),
                TokenEndpointAuthMethod = "none",
                Scope = string.Join(' ', surfaces.AllScopes.Append(Scopes.OfflineAccess)),
                ApplicationType = anyHttps ? ApplicationTypes.Web : ApplicationTypes.Native
            }
        };
    }
}

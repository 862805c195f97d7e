using System.Collections.Immutable;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.EntityFrameworkCore.Models;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth;

/// <summary>
/// Application manager cho đăng ký động MCP: redirect URI loopback được so khớp bất kể port
/// (client native chọn port ngẫu nhiên), các redirect URI khác giữ cách kiểm tra gốc của OpenIddict.
/// </summary>
public sealed class McpApplicationManager : OpenIddictApplicationManager<OpenIddictEntityFrameworkCoreApplication>
{
    public McpApplicationManager(
        IOpenIddictApplicationCache<OpenIddictEntityFrameworkCoreApplication> cache,
        ILogger<OpenIddictApplicationManager<OpenIddictEntityFrameworkCoreApplication>> logger,
        Microsoft.Extensions.Options.IOptionsMonitor<OpenIddictCoreOptions> options,
        IOpenIddictApplicationStore<OpenIddictEntityFrameworkCoreApplication> store)
        : base(cache, logger, options, store)
    {
    }

    public override async ValueTask<bool> ValidateRedirectUriAsync(
        OpenIddictEntityFrameworkCoreApplication application,
        string? uri,
        CancellationToken cancellationToken = default)
    {
        // For a loopback candidate, only loopback entries registered for this application can
        // match. The base OpenIddict check is never reached, so no exact-match fallback applies.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var candidate) && LoopbackRedirectUri.IsLoopback(candidate))
        {
            var registered = await GetRedirectUrisAsync(application, cancellationToken);
            foreach (var registeredUri in registered)
            {
                if (LoopbackRedirectUri.Matches(registeredUri, candidate))
                {
                    return true;
                }
            }
            return false;
        }

        return await base.ValidateRedirectUriAsync(application, uri, cancellationToken);
    }
}

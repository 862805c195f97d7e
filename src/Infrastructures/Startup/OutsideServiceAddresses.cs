using Soldevel.BackEnd.Infrastructures.Services.SocialChat;

namespace Soldevel.BackEnd.Infrastructures.Startup;

/// <summary>
/// Outside services whose addresses the code fixes (maps.googleapis.com in LocationService, the
/// search console and indexing hosts, Google's OAuth token endpoint in the ads adapter, Anthropic's
/// API in the AI provider model sync) are reached
/// through the setting <c>OutsideServices:BaseAddresses</c>, keyed by the host the code calls, as
/// <see cref="SocialChatPlatformAddresses"/> does for the messengers: only the scheme, host and port
/// (and a path prefix of the base) change, on every client of the HTTP client factory.
/// </summary>
public static class OutsideServiceAddresses
{
    public const string SectionName = "OutsideServices:BaseAddresses";

    public static IServiceCollection AddOutsideServiceAddresses(this IServiceCollection services, IConfiguration configuration)
    {
        var map = new Dictionary<string, Uri>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in configuration.GetSection(SectionName).GetChildren())
        {
            if (!string.IsNullOrWhiteSpace(entry.Value) && Uri.TryCreate(entry.Value, UriKind.Absolute, out var baseUri))
                map[entry.Key] = baseUri;
        }
        if (map.Count > 0)
            services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new PlatformBaseAddressHandler(map)));
        return services;
    }
}

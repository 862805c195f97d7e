namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>Which links and images a block may carry.</summary>
public static class BlockUrl
{
    /// <summary>https://, tel:, mailto:, #anchor, or a site path starting with "/" (not "//").</summary>
    public static bool IsSafeLink(string? link)
    {
        var value = (link ?? string.Empty).Trim();
        if (value.Length == 0 || value.Any(char.IsControl)) return false;
        if (value.StartsWith('#')) return value.Length > 1;
        if (value.StartsWith('/')) return !value.StartsWith("//") && !value.Contains('\\');
        if (value.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) return value.Length > 4;
        if (value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return value.Contains('@');
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && !string.IsNullOrEmpty(uri.Host);
    }

    /// <summary>An image uploaded to the media server (https on its host) or a site image under /images/.</summary>
    public static bool IsSafeImage(string? url, string? mediaDomain)
    {
        var value = (url ?? string.Empty).Trim();
        if (value.Length == 0 || value.Any(char.IsControl)) return false;
        if (value.StartsWith("/images/", StringComparison.OrdinalIgnoreCase))
            return !value.Contains("..") && !value.Contains('\\');
        var host = MediaHost(mediaDomain);
        return host.Length > 0
            && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == MediaScheme(mediaDomain))
            && string.Equals(uri.Authority, host, StringComparison.OrdinalIgnoreCase);
    }

    // A media server set up on plain http (a local one) serves its uploads on http.
    private static string MediaScheme(string? mediaDomain) =>
        Uri.TryCreate((mediaDomain ?? string.Empty).Trim(), UriKind.Absolute, out var uri) ? uri.Scheme : Uri.UriSchemeHttps;

    /// <summary>Host (with port when given) of the media address; "" when none is set.</summary>
    public static string MediaHost(string? mediaDomain)
    {
        var value = (mediaDomain ?? string.Empty).Trim();
        if (value.Length == 0) return string.Empty;
        if (!value.Contains("://")) value = "https://" + value;
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri.Authority : string.Empty;
    }
}

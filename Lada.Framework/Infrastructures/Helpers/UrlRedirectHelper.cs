namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Normal forms of the site's addresses for redirect rules and URL lookups: a path starts with
/// "/", has no query, fragment or trailing slash, and is compared without regard to case.
/// A target may also be an absolute http(s) URL.
/// </summary>
public static class UrlRedirectHelper
{
    private const int MaxLength = 2048;

    public static bool IsAllowedStatusCode(int statusCode) => statusCode is 301 or 302;

    /// <summary>The old path a rule answers: a site path (an absolute URL is cut to its path).</summary>
    public static bool TryNormalizeFromPath(string? input, out string path, out string error)
    {
        path = string.Empty;
        error = string.Empty;
        var value = (input ?? string.Empty).Trim();
        if (value.Length == 0) { error = "Đường dẫn cũ không được để trống."; return false; }
        if (value.Length > MaxLength) { error = "Đường dẫn cũ quá dài."; return false; }
        if (HasUnsafeCharacters(value)) { error = "Đường dẫn cũ chứa ký tự không hợp lệ."; return false; }
        if (IsAbsoluteHttp(value, out var uri)) value = uri!.AbsolutePath;
        else if (!value.StartsWith('/')) value = "/" + value;
        if (value.StartsWith("//")) { error = "Đường dẫn cũ không hợp lệ."; return false; }
        path = NormalizeLookupPath(value);
        if (path == "/") { error = "Không chuyển hướng trang chủ."; return false; }
        return true;
    }

    /// <summary>A target: a site path (normalised) or an absolute http(s) URL (kept as given, trimmed).</summary>
    public static bool TryNormalizeToUrl(string? input, out string url, out string error)
    {
        url = string.Empty;
        error = string.Empty;
        var value = (input ?? string.Empty).Trim();
        if (value.Length == 0) { error = "Địa chỉ đích không được để trống."; return false; }
        if (value.Length > MaxLength) { error = "Địa chỉ đích quá dài."; return false; }
        if (HasUnsafeCharacters(value)) { error = "Địa chỉ đích chứa ký tự không hợp lệ."; return false; }
        if (IsAbsoluteHttp(value, out _))
        {
            url = value;
            return true;
        }
        if (!value.StartsWith('/') || value.StartsWith("//"))
        {
            error = "Địa chỉ đích phải là đường dẫn bắt đầu bằng \"/\" hoặc URL http(s) đầy đủ.";
            return false;
        }
        var queryAt = value.IndexOfAny(['?', '#']);
        var query = queryAt >= 0 && value[queryAt] == '?' ? value[queryAt..].Split('#')[0] : string.Empty;
        url = NormalizeLookupPath(value) + query;
        return true;
    }

    /// <summary>
    /// The normalised path of a path or absolute URL. Given the site's address (siteUrl, SEO.BaseUrl), an
    /// absolute URL of another host comes back whole, as none of the site's paths; without it (null or blank) any URL is cut.
    /// </summary>
    public static string GetPathOnly(string? url, string? siteUrl = null)
    {
        var value = (url ?? string.Empty).Trim();
        if (IsAbsoluteHttp(value, out var uri))
        {
            if (!string.IsNullOrWhiteSpace(siteUrl) && !(IsAbsoluteHttp(siteUrl.Trim(), out var site)
                    && string.Equals(site!.Authority, uri!.Authority, StringComparison.OrdinalIgnoreCase))) return value;
            value = uri!.AbsolutePath;
        }
        return NormalizeLookupPath(value);
    }

    /// <summary>Lower case, leading "/", no query, fragment or trailing slash ("/" for the root).</summary>
    public static string NormalizeLookupPath(string? path)
    {
        var value = (path ?? string.Empty).Trim();
        var cut = value.IndexOfAny(['?', '#']);
        if (cut >= 0) value = value[..cut];
        value = value.Replace('\\', '/');
        if (!value.StartsWith('/')) value = "/" + value;
        while (value.Contains("//")) value = value.Replace("//", "/");
        if (value.Length > 1) value = value.TrimEnd('/');
        return value.Length == 0 ? "/" : value.ToLowerInvariant();
    }

    private static bool IsAbsoluteHttp(string value, out Uri? uri)
    {
        uri = null;
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        return Uri.TryCreate(value, UriKind.Absolute, out uri);
    }

    private static bool HasUnsafeCharacters(string value) =>
        value.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c is '<' or '>' or '"' or '\'')
        || value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
}

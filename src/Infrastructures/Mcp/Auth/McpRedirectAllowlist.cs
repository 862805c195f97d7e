namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth;

/// <summary>
/// Allowlist <c>redirect_uri</c> cho đăng ký động MCP. Mẫu cách nhau bởi <c>;</c>, <c>,</c>, xuống dòng hoặc khoảng trắng;
/// mẫu kết thúc bằng <c>*</c> khớp theo tiền tố path.
/// </summary>
public sealed class McpRedirectAllowlist
{
    /// <summary>Danh sách mặc định khi chưa cấu hình.</summary>
    public const string DefaultPatterns = "https://claude.ai/api/mcp/auth_callback;http://127.0.0.1/*;http://localhost/*";

    private readonly List<(Uri Uri, bool Wildcard)> _rules = [];

    public McpRedirectAllowlist(string? configured)
    {
        // An empty or whitespace setting falls back to DefaultPatterns. Because a space is also a
        // separator, patterns cannot contain spaces.
        var raw = (string.IsNullOrWhiteSpace(configured) ? DefaultPatterns : configured)
            .Split([';', ',', '\n', '\r', ' '], StringSplitOptions.RemoveEmptyEntries);

        foreach (var part in raw)
        {
            var pattern = part.Trim();
            var wildcard = pattern.EndsWith('*');
            if (wildcard)
            {
                pattern = pattern[..^1];
            }
            // Patterns that do not parse as absolute URIs are dropped silently, so Count can be
            // smaller than the number of entries configured.
            if (Uri.TryCreate(pattern, UriKind.Absolute, out var uri))
            {
                _rules.Add((uri, wildcard));
            }
        }
    }

    public int Count => _rules.Count;

    /// <summary>
    /// URI phải tuyệt đối, không có fragment, dùng https (http chỉ cho host loopback) và khớp một luật:
    /// cùng scheme và host, cùng port (trừ loopback), rồi khớp tiền tố path (luật <c>*</c>) hoặc khớp đúng path và query.
    /// </summary>
    public bool IsAllowed(Uri uri)
    {
        // A relative Uri would throw on Host below, so it has to be rejected first.
        if (!uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        var loopback = LoopbackRedirectUri.IsLoopbackHost(uri.Host);

        // http chỉ được phép cho host loopback
        var schemeOk = uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && loopback);
        if (!schemeOk)
        {
            return false;
        }

        foreach (var (rule, wildcard) in _rules)
        {
            if (!string.Equals(rule.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(rule.Host, uri.Host, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Loopback bỏ qua port
            if (!loopback && rule.Port != uri.Port)
            {
                continue;
            }

            if (wildcard)
            {
                // This is a raw string prefix, so the rule path "/cb" also accepts "/cbx". The
                // query is not checked for wildcard rules.
                if (uri.AbsolutePath.StartsWith(rule.AbsolutePath, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            else if (string.Equals(rule.AbsolutePath, uri.AbsolutePath, StringComparison.Ordinal)
                     && string.Equals(rule.Query, uri.Query, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}

namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth;

/// <summary>
/// Luật <b>Loopback</b> của RFC 8252 §7.3: host `localhost`, `127.0.0.1` hoặc `::1` khớp <b>bất kể port</b>,
/// vì client native mở cổng ngẫu nhiên.
/// </summary>
public static class LoopbackRedirectUri
{
    /// <summary>
    /// Null or empty input returns false. Only the literal hosts are recognised, so other 127.x
    /// addresses are not treated as loopback.
    /// </summary>
    public static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }
        // Uri.Host returns IPv6 literals in brackets, so they are stripped before comparing with
        // "::1".
        var bare = host.Trim('[', ']'); // IPv6 literal đến ở dạng [::1]
        return string.Equals(bare, "localhost", StringComparison.OrdinalIgnoreCase)
               || bare == "127.0.0.1" || bare == "::1";
    }

    public static bool IsLoopback(Uri uri) => uri.IsAbsoluteUri && IsLoopbackHost(uri.Host);

    /// <summary>
    /// So khớp uri nhận về với một URI loopback đã đăng ký: cùng scheme, host, path và query, bỏ qua port.
    /// URI đã đăng ký không phải loopback thì không khớp.
    /// </summary>
    public static bool Matches(string registered, Uri candidate)
    {
        if (!Uri.TryCreate(registered, UriKind.Absolute, out var reg))
        {
            return false;
        }
        // A non-loopback registered URI never matches here, even when the candidate is loopback.
        // That stops a loopback candidate from being accepted through an https registration with
        // the same path.
        if (!IsLoopback(reg))
        {
            return false;
        }
        return string.Equals(reg.Scheme, candidate.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(reg.Host, candidate.Host, StringComparison.OrdinalIgnoreCase)
               && string.Equals(reg.AbsolutePath, candidate.AbsolutePath, StringComparison.Ordinal)
               && string.Equals(reg.Query, candidate.Query, StringComparison.Ordinal)
               // Redirect URI mang fragment bị từ chối.
               && string.IsNullOrEmpty(candidate.Fragment);
    }
}

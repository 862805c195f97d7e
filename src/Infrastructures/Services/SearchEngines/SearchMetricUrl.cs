namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Chuẩn hoá URL cho số liệu tìm kiếm.
/// <para>
/// Chuẩn hoá ở đây là <b>có mức độ</b>, không bỏ query string: ở Search Console, URL có query string là
/// một trang kết quả khác, nên bỏ query string là gộp nhầm hai thứ khác nhau. Chỉ bỏ fragment và dấu
/// <c>/</c> ở cuối đường dẫn.
/// </para>
/// </summary>
public static class SearchMetricUrl
{
    /// <summary>Độ dài tối đa của cột <c>url</c>/<c>url_normalized</c>.</summary>
    public const int MaxLength = 512;
    /// <summary>
    /// Chuẩn hoá URL để dùng làm cột tổng hợp <c>url_normalized</c> (báo cáo, đối soát).
    /// </summary>
    public static string? ChuanHoa(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        // Only whitespace is trimmed here. Scheme and host case are left as they are, so URLs that
        // differ only in case stay distinct.
        var normalized = url.Trim();

        // Fragment do trình duyệt sinh ra, không phải một trang khác.
        var hash = normalized.IndexOf('#');
        if (hash >= 0)
        {
            normalized = normalized[..hash];
        }

        if (normalized.EndsWith('/'))
        {
            if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            {
                if (uri.AbsolutePath.Length > 1)
                {
                    normalized = normalized[..^1];
                }
            }
            else if (normalized.Length > 1)
            {
                normalized = normalized[..^1];
            }
        }

        // A value that was only a fragment, such as "#top", ends up empty and is returned as null.
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Giữ trong giới hạn cột DB trước khi ghi (<c>url</c> và <c>url_normalized</c> đều dài tối đa 512). Cắt thay vì làm
    /// SaveChanges rụng cả lô chỉ vì vài URL rất dài.
    /// </summary>
    public static string? CatTheoCot(string? url)
        => url is { Length: > MaxLength } ? url[..MaxLength] : url;
}

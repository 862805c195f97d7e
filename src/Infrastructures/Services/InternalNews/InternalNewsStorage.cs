namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>Lỗi lưu trữ tệp Nội bộ (đường không thuộc thư mục tệp nội bộ, Media.RootPath chưa cấu hình, đuôi không hợp lệ) —
/// service chuyển thành kết quả không hợp lệ kèm <see cref="Exception.Message"/>.</summary>
public sealed class InternalNewsStorageException : Exception
{
    public InternalNewsStorageException(string message) : base(message) { }
}

/// <summary>Bố trí lưu trữ tệp Nội bộ — phần pure (không I/O): dải con
/// "Files/InternalNews/(yyyy)/(M)/(guid).(ext)", đường "an toàn" = dưới "(root)/Files/InternalNews"
/// (chặn '..', ký tự ổ đĩa, đường tuyệt đối).</summary>
public static class InternalNewsStoragePaths
{
    /// <summary>Dải con của tệp Nội bộ dưới (root).</summary>
    public const string Prefix = "Files/InternalNews/";

    /// <summary>Sinh StoragePath mới "Files/InternalNews/(yyyy)/(M)/(guid).(ext)". Ném <see cref="InternalNewsStorageException"/> nếu đuôi không hợp lệ.</summary>
    public static string NewStoragePath(System.DateTimeOffset now, string extension)
    {
        // ".PDF", " pdf" and "pdf" all become "pdf"; the pattern then allows only 1 to 8 lowercase
        // letters or digits, so separators and dots can't get into the path.
        var ext = (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
        if (!ExtensionPattern.IsMatch(ext))
        {
            throw new InternalNewsStorageException("Phần mở rộng của tệp không hợp lệ");
        }

        // A new Guid for each file keeps names unique within the year/month folder; the month
        // isn't zero-padded, so March is "3".
        return $"{Prefix}{now:yyyy}/{now.Month}/{System.Guid.NewGuid():N}.{ext}";
    }

    /// <summary>Đường TUYỆT ĐỐI an toàn từ Media.RootPath + StoragePath. Ném <see cref="InternalNewsStorageException"/> nếu
    /// root trống/tương đối hoặc storagePath thoát khỏi "(root)/Files/InternalNews" (path traversal, đường tuyệt đối, ký tự ổ đĩa).</summary>
    public static string Resolve(string? mediaRoot, string? storagePath)
    {
        // A relative root would resolve against the process working directory, so it is rejected.
        if (string.IsNullOrWhiteSpace(mediaRoot) || !System.IO.Path.IsPathFullyQualified(mediaRoot.Trim()))
        {
            throw new InternalNewsStorageException("Không xác định được thư mục media (Media.RootPath)");
        }

        // A quick textual check rejects rooted paths, drive or stream colons, and anything outside
        // the prefix; the full-path check below catches ".." segments that the prefix check lets
        // through.
        if (string.IsNullOrWhiteSpace(storagePath) || System.IO.Path.IsPathRooted(storagePath) || storagePath.Contains(':') ||
            !storagePath.Replace('\\', '/').StartsWith(Prefix, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new InternalNewsStorageException("Đường dẫn tệp không hợp lệ");
        }

        var baseDir = WithSeparator(System.IO.Path.GetFullPath(System.IO.Path.Combine(mediaRoot.Trim(), "Files", "InternalNews")));
        // Normalises ".." away, for example "Files/InternalNews/../x" resolves to "(root)/Files/x"
        // and is rejected because it falls outside baseDir.
        var combined = System.IO.Path.GetFullPath(storagePath.Replace('/', System.IO.Path.DirectorySeparatorChar), WithSeparator(System.IO.Path.GetFullPath(mediaRoot.Trim())));
        // The trailing separator on baseDir stops a sibling folder such as "InternalNewsX" from
        // matching; the equal-length check rejects the base folder itself.
        if (!combined.StartsWith(baseDir, System.StringComparison.OrdinalIgnoreCase) || combined.Length == baseDir.Length)
        {
            throw new InternalNewsStorageException("Đường dẫn tệp không hợp lệ");
        }

        return combined;
    }

    /// <summary>URL công khai: MediaDomain + '/' + StoragePath; MediaDomain trống → chuỗi rỗng.</summary>
    public static string ToUrl(string mediaDomain, string storagePath)
    {
        return string.IsNullOrWhiteSpace(mediaDomain)
            ? string.Empty
            : mediaDomain.Trim().TrimEnd('/') + "/" + storagePath.Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Adds the separator only when missing, so prefix comparisons always end at a directory
    /// boundary.
    /// </summary>
    private static string WithSeparator(string path) => System.IO.Path.EndsInDirectorySeparator(path) ? path : path + System.IO.Path.DirectorySeparatorChar;

    // static readonly, không [GeneratedRegex]
    private static readonly System.Text.RegularExpressions.Regex ExtensionPattern = new("^[a-z0-9]{1,8}$", System.Text.RegularExpressions.RegexOptions.Compiled);
}

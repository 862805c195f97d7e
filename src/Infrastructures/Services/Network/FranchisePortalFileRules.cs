using System.IO.Compression;

using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Kiểu tệp đã được nhận diện — đuôi và kiểu nội dung phục vụ lưu trữ</summary>
public sealed record FranchisePortalFileType(string Extension, string ContentType);

/// <summary>
/// Quy tắc chấp nhận tệp của cổng nhượng quyền.
/// <para>
/// Kiểm tra cả đuôi lẫn chữ ký tệp (magic bytes): đuôi có thể đổi tùy theo cách
/// đặt tên, còn chữ ký thì tệp thật đúng là định dạng đó hay không. Tệp Office
/// (OOXML) là zip, nên phải vào trong đọc đúng thành phần chính của định dạng.
/// </para>
/// </summary>
public static class FranchisePortalFileRules
{
    public const long MaxDocumentBytes = 30L * 1024 * 1024;
    public const long MaxVideoBytes = 300L * 1024 * 1024;

    private const string Pdf = "pdf";
    private const string Xlsx = "xlsx";
    private const string Docx = "docx";
    private const string Mp4 = "mp4";
    private const string Webm = "webm";

    private static readonly IReadOnlyDictionary<string, string> ContentTypes = new Dictionary<string, string>
    {
        [Pdf] = "application/pdf",
        [Xlsx] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [Docx] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [Mp4] = "video/mp4",
        [Webm] = "video/webm"
    };

    /// <summary>Các đuôi tệp được nhận, theo từng loại tài nguyên.</summary>
    public static IReadOnlyList<string> AllowedExtensions(FranchisePortalFileKind kind) => kind switch
    {
        FranchisePortalFileKind.Document => [Pdf, Xlsx, Docx],
        FranchisePortalFileKind.Video => [Mp4, Webm],
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Every kind other than Video falls under the 30 MiB document limit.
    /// </summary>
    public static long MaxBytes(FranchisePortalFileKind kind) =>
        kind == FranchisePortalFileKind.Video ? MaxVideoBytes : MaxDocumentBytes;

    /// <summary>
    /// Nhận diện và xác minh loại tệp: đuôi phải thuộc danh sách cho phép theo
    /// đúng loại tài nguyên, và chính nội dung phải đúng là định dạng đó. Nội
    /// dung không nhận dạng được thì coi là không hợp lệ — không đoán.
    /// </summary>
    public static (FranchisePortalFileType? Type, string? Message) Detect(
        FranchisePortalFileKind kind, string fileName, Stream content)
    {
        var allowed = AllowedExtensions(kind);
        // Only Document and Video have extensions; every other kind is refused here.
        if (allowed.Count == 0)
            return (null, "Loại tệp này do hệ thống sinh, không tải lên được.");

        // A null name or a name with no dot gives an empty extension, which no list contains.
        // "Report.PDF" becomes "pdf".
        var extension = Path.GetExtension(fileName ?? string.Empty).TrimStart('.').ToLowerInvariant();
        if (!allowed.Contains(extension))
            return (null, "Chỉ nhận tệp " + string.Join(", ", allowed.Select(e => "." + e)) + ".");

        var header = new byte[16];
        content.Position = 0;
        // Files shorter than 16 bytes are read without throwing. StartsWith then compares only
        // against the bytes actually read, so a 3-byte file never matches a 5-byte signature.
        var read = content.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        content.Position = 0;

        var matches = extension switch
        {
            Pdf => StartsWith(header, read, 0, "%PDF-"u8),
            // MP4: 4 byte kích thước hộp rồi mới là "ftyp"
            Mp4 => StartsWith(header, read, 4, "ftyp"u8),
            // WebM dùng đầu EBML (Matroska)
            Webm => StartsWith(header, read, 0, [0x1A, 0x45, 0xDF, 0xA3]),
            Xlsx => IsOfficeDocument(header, read, content, "xl/workbook.xml"),
            Docx => IsOfficeDocument(header, read, content, "word/document.xml"),
            _ => false
        };

        // IsOfficeDocument reads through the zip, so the stream is rewound again so the caller
        // gets it from the first byte.
        content.Position = 0;

        return matches
            ? (new FranchisePortalFileType(extension, ContentTypes[extension]), null)
            : (null, $"Nội dung tệp không phải định dạng .{extension} — hãy kiểm tra lại tệp.");
    }

    /// <summary>
    /// The check is false when fewer than offset plus signature length bytes were read. For MP4
    /// that means at least 8 bytes.
    /// </summary>
    private static bool StartsWith(byte[] header, int read, int offset, ReadOnlySpan<byte> magic) =>
        read >= offset + magic.Length && header.AsSpan(offset, magic.Length).SequenceEqual(magic);

    /// <summary>
    /// Tệp Office là zip: có thành phần chính của đúng định dạng đó và không
    /// chứa macro (vbaProject.bin) thì mới nhận.
    /// </summary>
    private static bool IsOfficeDocument(byte[] header, int read, Stream content, string mainPart)
    {
        // PK\x03\x04 — đầu một tệp zip
        if (!StartsWith(header, read, 0, [0x50, 0x4B, 0x03, 0x04]))
            return false;

        try
        {
            content.Position = 0;
            // leaveOpen keeps the caller's stream usable after the archive is disposed; the caller
            // rewinds and stores it once Detect returns.
            using var archive = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
            var entries = archive.Entries.Select(e => e.FullName).ToList();
            // A file is refused when any entry, in any folder, ends with vbaProject.bin, even if
            // the main part is present. Entry names are compared ignoring case.
            return entries.Contains(mainPart, StringComparer.OrdinalIgnoreCase)
                && !entries.Any(n => n.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }
}

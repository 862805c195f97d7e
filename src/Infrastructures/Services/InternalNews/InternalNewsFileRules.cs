using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>Quy tắc file Nội bộ: ánh xạ <see cref="InternalNewsFileKind"/> sang loại tệp portal (Tài liệu/Video) và
/// dùng chung kiểm tra đuôi, nội dung, dung lượng với <see cref="FranchisePortalFileRules"/>.</summary>
public static class InternalNewsFileRules
{
    /// <summary>PDF + Word: 30MB (yêu cầu: "PDF, Word: 30 MB").</summary>
    public const long MaxDocumentBytes = 30L * 1024 * 1024;

    /// <summary>Video: 300MB (yêu cầu: "Video: 300 MB").</summary>
    public const long MaxVideoBytes = 300L * 1024 * 1024;

    public const int MaxTitleLength = 256;
    public const int MaxFileNameLength = 260;

    /// <summary>Loại tệp Nội bộ → loại tệp portal tương ứng.</summary>
    public static FranchisePortalFileKind ToPortalKind(InternalNewsFileKind kind)
    {
        // Every kind other than Video, including any undefined value, maps to Document; Detect
        // rejects undefined kinds itself before this mapping applies.
        return kind switch
        {
            InternalNewsFileKind.Video => FranchisePortalFileKind.Video,
            _ => FranchisePortalFileKind.Document // PDF + Word
        };
    }

    /// <summary>Dung lượng tối đa theo loại tệp Nội bộ.</summary>
    public static long MaxBytes(InternalNewsFileKind kind) => FranchisePortalFileRules.MaxBytes(ToPortalKind(kind));

    /// <summary>Đuôi cho phép theo loại tệp Nội bộ.</summary>
    public static IReadOnlyList<string> AllowedExtensions(InternalNewsFileKind kind) => FranchisePortalFileRules.AllowedExtensions(ToPortalKind(kind));

    /// <summary>Xác định kiểu file theo loại tệp Nội bộ. null + lý do nếu không hợp lệ.</summary>
    public static (FranchisePortalFileType? Type, string? Error) Detect(InternalNewsFileKind kind, string? fileName, Stream content)
    {
        // Casting an int to the enum can produce an undefined value, which would otherwise quietly
        // be treated as a Document.
        if (!Enum.IsDefined(typeof(InternalNewsFileKind), kind))
        {
            return (null, "Loại tệp không hợp lệ.");
        }

        return FranchisePortalFileRules.Detect(ToPortalKind(kind), fileName, content);
    }
}

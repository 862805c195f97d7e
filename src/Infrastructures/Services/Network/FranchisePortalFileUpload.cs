using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Một tệp được tải lên, chưa kiểm tra.
/// </summary>
public sealed record FranchisePortalFileUpload(
    Stream Content,
    long Length,
    string FileName,
    FranchisePortalFileKind Kind,
    int? SectionId,
    string Title);

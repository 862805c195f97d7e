using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum FranchisePortalFileKind
{
    [Description("Ảnh")]
    Image = 0,
    [Description("Tài liệu")]
    Document = 1,
    [Description("Video")]
    Video = 2,
    [Description("Âm thanh")]
    Audio = 3,

    /// <summary>Short name some callers use for <see cref="Document"/>.</summary>
    Doc = Document
}

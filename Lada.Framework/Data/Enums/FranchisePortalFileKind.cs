using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum FranchisePortalFileKind
{
    [Description("Tài liệu")]
    Document = 1,
    [Description("Video")]
    Video = 2,
    [Description("Âm thanh")]
    Audio = 3,

    /// <summary>Short name some callers use for <see cref="Document"/>.</summary>
    [Description("Tài liệu")]
    Doc = Document,

    /// <summary>The name the file service uses for <see cref="Document"/>.</summary>
    [Description("Tài liệu")]
    Image = Document
}

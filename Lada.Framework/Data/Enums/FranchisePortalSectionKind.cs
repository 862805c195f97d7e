using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum FranchisePortalSectionKind
{
    /// <summary>A section whose content blocks live in its host topic.</summary>
    [Description("Bài viết")]
    Topic = 0,

    /// <summary>A system section the program makes, showing system data (price table ...); it has no topic.</summary>
    [Description("Dữ liệu hệ thống")]
    SystemData = 1,

    /// <summary>The name the section service gives the sections users make: content in a host topic, as <see cref="Topic"/>.</summary>
    [Description("Bài viết")]
    Data = Topic
}

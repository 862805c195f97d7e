using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum FranchisePortalSectionKind
{
    [Description("Bài viết")]
    Topic = 0,
    [Description("Dữ liệu")]
    Data = 1
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Where a component type's alias came from.
/// </summary>
public enum ComponentTypeAliasSource
{
    [Description("Nhập tay")]
    Manual = 1,
    [Description("Ghi nhớ khi xác nhận phiếu bảo dưỡng")]
    Learned = 2
}

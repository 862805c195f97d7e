using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Kiểu thuộc tính hàng hóa. Option, Selection and OptionSingle name the single-choice kind.
/// </summary>
public enum GoodsAttributeType
{
    [Description("Chọn một")] OptionSingle = 1,
    Option = OptionSingle,
    Selection = OptionSingle,
    [Description("Chọn nhiều")] OptionMultiple = 2,
    [Description("Nhập giá trị")] Input = 3,
    [Description("Khoảng giá trị")] Range = 4,
}

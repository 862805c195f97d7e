using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// How a premise criterion is answered: by picking an option, by a number matched against the
/// options' ranges, or by free text.
/// </summary>
public enum ScoringCriteriaType
{
    [Description("Chọn phương án")]
    Option = 0,
    [Description("Giá trị số")]
    Numeric = 1,
    [Description("Văn bản")]
    Text = 2,
}

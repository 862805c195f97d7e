using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại đánh giá lái xe.
/// </summary>
public enum EvaluationType
{
    [Description("Đánh giá thử việc")]
    Probation = 1,
    [Description("Đánh giá định kỳ")]
    Periodic = 2
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái phiếu đánh giá.
/// </summary>
public enum EvaluationStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Hoàn thành")]
    Completed = 1
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Chiều đánh giá chỉ số.
/// </summary>
public enum KpiDirection
{
    [Description("Càng cao càng tốt")]
    HigherIsBetter = 1,
    [Description("Càng thấp càng tốt")]
    LowerIsBetter = 2
}

/*
 * Severity of an ads issue, where Error is 1 and Warning is 2.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum AdsIssueSeverity
{
    [Description("Lỗi")]
    Error = 1,
    [Description("Cảnh báo")]
    Warning = 2,
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// What search engines are told about a public URL: it was added or changed, or it is gone.
/// </summary>
public enum SearchNotificationType
{
    [Description("URL mới hoặc đã cập nhật")]
    Updated = 1,
    [Description("URL đã gỡ")]
    Deleted = 2
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a campaign, group, ad, keyword or schedule. Running is the name the bulk status
/// action uses for Active (enabled on the platform).
/// </summary>
public enum AdsEntityStatus
{
    [Description("Không xác định")]
    Unknown = 0,
    [Description("Đang chạy")]
    Active = 1,
    [Description("Đang chạy")]
    Running = Active,
    [Description("Nháp")]
    Draft = 2,
    [Description("Tạm dừng")]
    Paused = 3,
    [Description("Đã xoá")]
    Removed = 4,
}

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Key cấu hình vận hành chat.
/// </summary>
public static class ChatPresenceConfigKeys
{
    /// <summary>Giờ bắt đầu nhận chat.</summary>
    public const string WorkingHoursStart = "Chat.WorkingHours.Start";

    /// <summary>Giờ kết thúc nhận chat.</summary>
    public const string WorkingHoursEnd = "Chat.WorkingHours.End";

    /// <summary>Giờ nghỉ.</summary>
    public const string WorkingHoursBreakStart = "Chat.WorkingHours.BreakStart";

    /// <summary>Giờ kết thúc nghỉ.</summary>
    public const string WorkingHoursBreakEnd = "Chat.WorkingHours.BreakEnd";

    /// <summary>Ngày làm việc.</summary>
    public const string WorkingHoursWorkingDays = "Chat.WorkingHours.WorkingDays";

    /// <summary>Thời lượng tự đặt trạng thái (phút).</summary>
    public const string MaxSelfStatusMinutes = "Chat.Presence.MaxSelfStatusMinutes";

    /// <summary>Ngày nghỉ tự đăng ký tối đa (ngày).</summary>
    public const string MaxLeaveDays = "Chat.Presence.MaxLeaveDays";

    /// <summary>Số ngày nghỉ thì giao việc cho người thay thế.</summary>
    public const string DelegateOnLeaveDays = "Chat.Presence.DelegateOnLeaveDays";

    /// <summary>Múi giờ hệ thống so với UTC.</summary>
    public const string TimeZoneOffsetHours = "App.TimeZoneOffsetHours";
}

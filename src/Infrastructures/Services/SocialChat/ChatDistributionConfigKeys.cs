namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Key AppConfig == phân phối hội thoại.
/// </summary>
public static class ChatDistributionConfigKeys
{
    /// <summary>DryRun.</summary>
    public const string DryRun = "Chat.Distribution.DryRun";

    /// <summary>Số hội thoại tối đa đang mở trên mỗi nhân viên.</summary>
    public const string MaxOpenPerStaff = "Chat.Distribution.MaxOpenPerStaff";

    /// <summary>Thời gian chặn nhận lại sau khi nhả.</summary>
    public const string ReleaseCooldownMinutes = "Chat.Distribution.ReleaseCooldownMinutes";

    /// <summary>Ngưỡng cảnh báo tồn đọng.</summary>
    public const string QueueAlertMinutes = "Chat.Queue.AlertMinutes";
}

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Hành động cho một hội thoại vượt SLA.</summary>
public enum ChatSlaAction
{
    /// <summary>Không làm gì.</summary>
    None,

    /// <summary>Nhắc nhân viên nhưng vẫn giữ hội thoại.</summary>
    Remind,

    /// <summary>Thả hội thoại về pool.</summary>
    Reclaim,
}

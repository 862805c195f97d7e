namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Kết quả nhả hội thoại.</summary>
public enum ArchiveOutcome
{
    /// <summary>Đã nhả — KH về lại pool chung.</summary>
    Archived,

    /// <summary>Thread đã do nhân viên này nhận trước đó.</summary>
    AlreadyOwn,

    /// <summary>Yêu cầu retry sau.</summary>
    WillRetry,

    /// <summary>Thread không tồn tại.</summary>
    Gone,
}

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Kết quả căn chỉnh người phụ trách khách hàng khi nhân sự tiếp quản hội thoại.
/// </summary>
public sealed record ChatCustomerAlignment
{
    /// <summary>Khách đã được chuyển sang người phụ trách khác.</summary>
    public bool Transferred { get; init; }

    /// <summary>Nhân sự được nhận làm người phụ trách khách.</summary>
    public bool ManagerAdopted { get; init; }

    /// <summary>Nhân sự được thêm làm người đồng phụ trách, không thay người phụ trách chính.</summary>
    public bool CoManagerAdded { get; init; }

    /// <summary>Thông điệp mô tả kết quả.</summary>
    public string Message { get; init; } = string.Empty;
}

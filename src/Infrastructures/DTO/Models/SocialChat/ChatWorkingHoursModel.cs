namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Giờ làm việc riêng của nhân viên; để trống giờ bắt đầu và kết thúc là bỏ giờ riêng.
/// </summary>
public class ChatWorkingHoursModel
{
    /// <summary>Chỉ dùng khi quản lý đặt cho nhân viên.</summary>
    public int StaffId { get; set; }

    /// <summary>Dạng "HH:mm".</summary>
    public string WorkStart { get; set; }
    public string WorkEnd { get; set; }
    public string BreakStart { get; set; }
    public string BreakEnd { get; set; }

    /// <summary>Mã ngày: Thứ Hai = 2 ... Thứ Bảy = 7, Chủ Nhật = 8.</summary>
    public int[] WorkingDays { get; set; } = System.Array.Empty<int>();
}

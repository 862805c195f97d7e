namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    /// <summary>
    /// Khung giờ làm hiển thị, giờ dạng "HH:mm"; nghỉ trưa null khi không có.
    /// </summary>
    public class ChatWorkingHoursItem
    {
        public string WorkStart { get; set; }
        public string WorkEnd { get; set; }
        public string BreakStart { get; set; }
        public string BreakEnd { get; set; }
        /// <summary>Mã ngày: Thứ Hai = 2 ... Thứ Bảy = 7, Chủ Nhật = 8.</summary>
        public int[] WorkingDays { get; set; } = System.Array.Empty<int>();
    }
}

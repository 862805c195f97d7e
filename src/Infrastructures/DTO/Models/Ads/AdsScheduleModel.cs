namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model tạo/sửa một khung giờ trong lịch chiếu của chiến dịch (Id = Guid.Empty khi tạo mới).
    /// </summary>
    public class AdsScheduleModel
    {
        public Guid Id { get; set; }
        public Guid AdsCampaignId { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public int StartHour { get; set; }
        public int StartMinute { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }

        /// <summary>
        /// Hệ số điều chỉnh giá thầu của khung giờ (1 = không đổi), null = không điều chỉnh.
        /// </summary>
        public decimal? BidModifier { get; set; }
    }
}

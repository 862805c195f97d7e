using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters
{
    /// <summary>
    /// One weekly ad-schedule window read from a platform; a null BidModifier means the platform
    /// set none.
    /// </summary>
    public class AdsScheduleDto
    {
        public string ExternalId { get; set; } = string.Empty;
        public string ExternalCampaignId { get; set; } = string.Empty;
        public DayOfWeek DayOfWeek { get; set; }
        public int StartHour { get; set; }
        public int StartMinute { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public decimal? BidModifier { get; set; }
        public AdsEntityStatus Status { get; set; }
        public string? RawResponseJson { get; set; }
    }
}

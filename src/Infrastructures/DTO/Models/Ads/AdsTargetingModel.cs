namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Targeting của nhóm quảng cáo: từ khóa, vùng, ngôn ngữ, độ tuổi và giới tính.
    /// </summary>
    public class AdsTargetingModel
    {
        public List<string> Keywords { get; set; } = [];
        public List<string> LocationIds { get; set; } = [];
        public List<string> LanguageIds { get; set; } = [];
        public int? AgeFrom { get; set; }
        public int? AgeTo { get; set; }
        public string? Gender { get; set; }
    }
}

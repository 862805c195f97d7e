/*
 * One score band of a policy. MinScore is always present, while MaxScore, BonusAmount and
 * BonusFactor may each be null, and SortOrder is a plain int.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiBonusPolicyTierItem
    {
        public int Id { get; set; }
        public decimal MinScore { get; set; }
        public decimal? MaxScore { get; set; }
        public decimal? BonusAmount { get; set; }
        public decimal? BonusFactor { get; set; }
        public int SortOrder { get; set; }
    }
}

/*
 * Lists one staff member's chat quality result for a team view, using a subset of the personal
 * score fields.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    public class ChatQualityTeamItem
    {
        public int    StaffId           { get; set; }
        public string StaffName         { get; set; } = string.Empty;
        /// <summary>
        /// There is no HasScore flag here, so an unset Score simply reads 0.
        /// </summary>
        public decimal Score            { get; set; }
        public decimal DistributionWeight { get; set; }
        public bool    IsProvisional    { get; set; }
        public string  ProvisionalReason { get; set; } = string.Empty;
        public int     TotalSample      { get; set; }
        public int     ScoredCriteriaCount { get; set; }
        public System.DateTimeOffset? ComputedAt { get; set; }
    }
}

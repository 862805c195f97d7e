namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model thay đổi ngân sách ngày của campaign.
    /// </summary>
    public class AdsBudgetChangeModel
    {
        /// <summary>
        /// New daily budget for the campaign, in the same currency as the campaign budget (VND).
        /// </summary>
        public decimal DailyBudget { get; set; }
    }
}

/*
 * Describes one promotion code under a program, with its optional customer assignment, usage
 * counters, validity window and status.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions
{
    public class PromotionCodeItem
    {
        public int Id { get; set; }
        public int PromotionProgramId { get; set; }
        public string ProgramName { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        /// <summary>
        /// Null when the code has no customer, while AssignedCustomerName still defaults to an
        /// empty string rather than null.
        /// </summary>
        public int? AssignedCustomerId { get; set; }
        public string AssignedCustomerName { get; set; } = string.Empty;
        public int UsageLimit { get; set; }
        public int UsageCount { get; set; }
        public DateTimeOffset? StartAt { get; set; }
        public DateTimeOffset? EndAt { get; set; }
        public PromotionCodeStatus Status { get; set; }
        /// <summary>
        /// Set on its own: nothing in this class derives it from Status, so whoever fills the item
        /// sets both.
        /// </summary>
        public string StatusDisplay { get; set; } = string.Empty;
        public DateTimeOffset? CreatedTime { get; set; }
    }
}

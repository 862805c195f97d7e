/*
 * One use of a promotion on an order: the program and an optional code, the order and the
 * customer, and the fee before the discount, the discount and the fee after it.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions
{
    /// <summary>
    /// One use of a promotion on an order, with the program's name.
    /// </summary>
    public class PromotionUsageLogItem
    {
        public int Id { get; set; }
        public int PromotionProgramId { get; set; }
        public string? ProgramName { get; set; }
        public int? PromotionCodeId { get; set; }
        public string? AppliedCode { get; set; }
        public int OrderId { get; set; }
        public int CustomerId { get; set; }
        /// <summary>
        /// The three fees are separate fields; this type does not check how they relate.
        /// </summary>
        public decimal OriginalFee { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal FinalFee { get; set; }
        public PromotionUsageStatus UsageStatus { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
    }
}

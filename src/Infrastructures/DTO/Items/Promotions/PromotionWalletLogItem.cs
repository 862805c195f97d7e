/*
 * Records one movement in a promotion wallet: its type, amount, resulting balance and optional
 * links to a program and an order.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions
{
    public class PromotionWalletLogItem
    {
        public int Id { get; set; }
        public int PromotionWalletId { get; set; }
        public string? TransactionTypeDisplay { get; set; }
        public int TransactionType { get; set; }
        public decimal Amount { get; set; }
        public decimal BalanceAfter { get; set; }
        /// <summary>
        /// Both links are nullable, so an entry may reference neither a program nor an order.
        /// </summary>
        public int? PromotionProgramId { get; set; }
        public string? ProgramName { get; set; }
        public int? OrderId { get; set; }
        public string? ReferencePeriod { get; set; }
        public string? Description { get; set; }
        public DateTime? CreatedTime { get; set; }
    }
}

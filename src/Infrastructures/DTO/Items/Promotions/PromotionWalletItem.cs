/*
 * Shows a customer's promotion wallet with its balance, running totals and status.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions
{
    public class PromotionWalletItem
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public string? CustomerName { get; set; }
        /// <summary>
        /// Balance, TotalCredited and TotalUsed are set independently; nothing here computes one
        /// from the others.
        /// </summary>
        public decimal Balance { get; set; }
        public decimal TotalCredited { get; set; }
        public decimal TotalUsed { get; set; }
        public string? StatusDisplay { get; set; }
        public int Status { get; set; }

        /// <summary>Ngày tạo ví (có thể null).</summary>
        public DateTime? CreatedTime { get; set; }
    }
}

/*
 * Describes one reward or penalty ticket for a user, with its source, amount, status and reason,
 * and forgiveness details when present.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Rewards
{
    public class RewardPenaltyTicketItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public int UserId { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public TicketType TicketType { get; set; }
        public TicketSource Source { get; set; }
        public decimal Amount { get; set; }
        public TicketStatus Status { get; set; }
        public string Reason { get; set; } = string.Empty;
        public int? ViolationId { get; set; }
        /// <summary>
        /// BusinessDate is a plain DateTime while ForgivenAt keeps an offset; the forgiveness
        /// fields below are all nullable and empty until set.
        /// </summary>
        public DateTime? BusinessDate { get; set; }
        public int? ForgivenBy { get; set; }
        public DateTimeOffset? ForgivenAt { get; set; }
        public string? ForgiveReason { get; set; }
    }
}

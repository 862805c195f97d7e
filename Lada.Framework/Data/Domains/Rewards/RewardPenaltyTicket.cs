using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Rewards;

/// <summary>
/// Phiếu thưởng/phạt của một nhân viên, entered by hand or raised by the auto-penalty job for a
/// violation (ViolationId). A forgiven ticket keeps who forgave it, when and why.
/// </summary>
public class RewardPenaltyTicket : BaseEntityWithKey<int>
{
    public string Code { get; set; } = "";
    public int UserId { get; set; }
    public virtual User? User { get; set; }
    public TicketType TicketType { get; set; }
    public TicketSource Source { get; set; }
    public decimal Amount { get; set; }
    public TicketStatus Status { get; set; }
    public string? Reason { get; set; }
    public int? ViolationId { get; set; }
    public DateTime? BusinessDate { get; set; }
    public int? ForgivenBy { get; set; }
    public DateTimeOffset? ForgivenAt { get; set; }
    public string? ForgiveReason { get; set; }
}

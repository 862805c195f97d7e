/*
 * Carries a reward or penalty ticket for one user, with its type, source, amount, status, reason
 * and an optional link to a violation.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Rewards;

/// <summary>Vé có tên & mã nhân viên — hiển thị trang rà soát vé.</summary>
public class RewardPenaltyTicketModel
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Code { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    public TicketType TicketType { get; set; }

    public TicketSource Source { get; set; }

    public decimal Amount { get; set; }

    public TicketStatus Status { get; set; }

    public string Reason { get; set; } = string.Empty;

    public int? ViolationId { get; set; }

    public DateTime? BusinessDate { get; set; }

    /// <summary>
    /// ForgivenBy, ForgivenAt and ForgiveReason have no initializers, so a ticket that was never
    /// forgiven leaves all three null.
    /// </summary>
    public int? ForgivenBy { get; set; }

    public DateTimeOffset? ForgivenAt { get; set; }

    public string ForgiveReason { get; set; }
}

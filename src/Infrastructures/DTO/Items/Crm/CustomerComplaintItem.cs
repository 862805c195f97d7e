/*
 * Describes one customer complaint: its code, the customer's id, name and phone, an optional
 * order, type, content, status, staff response, and creation, resolution and cancellation times.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

public class CustomerComplaintItem
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    /// <summary>
    /// OrderId is nullable, so a complaint need not reference an order; OrderCode then stays empty
    /// unless set.
    /// </summary>
    public int? OrderId { get; set; }
    public string OrderCode { get; set; } = string.Empty;
    public ComplaintType ComplaintType { get; set; }
    public string Content { get; set; } = string.Empty;
    public ComplaintStatus Status { get; set; }
    public string StaffResponse { get; set; } = string.Empty;
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? ResolvedTime { get; set; }
    public DateTimeOffset? CancelledTime { get; set; }
}

/*
 * Records a customer's complaint, optionally tied to an order, with its status, the staff answer,
 * processing stamps and attached images.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// A complaint a customer filed, and how staff answered it.
/// </summary>
public class CustomerComplaint : BaseEntityWithKey<int>
{
    public string? Code { get; set; }
    public int CustomerId { get; set; }
    public int? OrderId { get; set; }
    public string? OrderCode { get; set; }
    public ComplaintType ComplaintType { get; set; }
    public string? Content { get; set; }
    public ComplaintStatus Status { get; set; }
    public string? StaffResponse { get; set; }
    /// <summary>
    /// Resolution, cancellation and processing each keep their own optional timestamp, separate
    /// from Status.
    /// </summary>
    public DateTimeOffset? ResolvedTime { get; set; }
    public DateTimeOffset? CancelledTime { get; set; }
    public int? ProcessedBy { get; set; }
    public DateTimeOffset? ProcessedTime { get; set; }
    public string? ProcessedNote { get; set; }
    public virtual Customer? Customer { get; set; }
    /// <summary>
    /// Images starts as an empty list, so images can be added to a new complaint without a null
    /// check.
    /// </summary>
    public virtual ICollection<CustomerComplaintImage> Images { get; set; } = new List<CustomerComplaintImage>();
}

/*
 * Records a customer's request to move away from their current manager, with the status and
 * processing details that staff fill in.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// A customer request to be served by another manager.
/// </summary>
public class CustomerManagerChangeRequest : BaseEntityWithKey<int>
{
    public int CustomerId { get; set; }
    public int CurrentManagerId { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Status is non-nullable, so a new request starts at the enum's default value.
    /// </summary>
    public ManagerChangeRequestStatus Status { get; set; }
    public int ProcessedBy { get; set; }
    public DateTimeOffset? ProcessedTime { get; set; }
    public string? ProcessedNote { get; set; }
    public virtual Customer? Customer { get; set; }
}

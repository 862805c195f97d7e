/*
 * Log row for one action on a customer reconciliation slip, tied to the slip by id only, with no
 * navigation property.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// What was done to a customer reconciliation slip, by whom.
/// </summary>
public class CustomerReconciliationLog : BaseEntityWithKey<int>
{
    public int CustomerReconciliationSlipId { get; set; }
    public CustomerReconciliationActionType ActionType { get; set; }
    /// <summary>
    /// Both statuses are nullable, so a row may record no status before or after the action.
    /// </summary>
    public CustomerReconciliationSlipStatus? OldStatus { get; set; }
    public CustomerReconciliationSlipStatus? NewStatus { get; set; }
    public int ActorId { get; set; }
    public string? ActorUsername { get; set; }
    public string? Note { get; set; }
}

/*
 * One history entry of a customer reconciliation slip, on BaseItem<int>, recording the action, the
 * actor and the slip status before and after.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

/// <summary>
/// An entry of a customer reconciliation slip history.
/// </summary>
public class CustomerReconciliationLogItem : BaseItem<int>
{
    public int CustomerReconciliationSlipId { get; set; }
    public CustomerReconciliationActionType ActionType { get; set; }
    /// <summary>
    /// Both statuses are nullable, so an entry can record an action with no status on either side.
    /// </summary>
    public CustomerReconciliationSlipStatus? OldStatus { get; set; }
    public CustomerReconciliationSlipStatus? NewStatus { get; set; }
    public int ActorId { get; set; }
    public string? ActorUsername { get; set; }
    public string? Note { get; set; }
}

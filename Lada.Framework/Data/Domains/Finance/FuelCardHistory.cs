/*
 * Records one change to a fuel card with an action type, the old and new status, and the old and
 * new responsible user; every before-and-after field is nullable, so an entry can record only the
 * part that changed.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A change of a fuel card's status or holder.
/// </summary>
public class FuelCardHistory : BaseEntityWithKey<int>
{
    public int FuelCardId { get; set; }
    public FuelCardActionType ActionType { get; set; }
    public FuelCardStatus? OldStatus { get; set; }
    public FuelCardStatus? NewStatus { get; set; }
    public int? OldResponsibleUserId { get; set; }
    public User OldResponsibleUser { get; set; }
    public int? NewResponsibleUserId { get; set; }
    public string? Notes { get; set; }
    public User NewResponsibleUser { get; set; }
}

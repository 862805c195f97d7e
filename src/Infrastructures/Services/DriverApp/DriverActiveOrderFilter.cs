using System.Linq.Expressions;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.DriverApp;

/// <summary>
/// The orders a driver still has in hand: the physical states from which the app's pickup,
/// delivery and return actions are allowed (see DriverAppOrderService's status transitions).
/// Groups split them by the job: "pickup", "delivery", "return" (any case).
/// </summary>
public static class DriverActiveOrderFilter
{
    private static readonly OrderPhysicalStatus[] PickupStatuses =
        { OrderPhysicalStatus.PickingUp, OrderPhysicalStatus.PickupFail };

    private static readonly OrderPhysicalStatus[] DeliveryStatuses =
        { OrderPhysicalStatus.Delivering, OrderPhysicalStatus.DeliveredFail };

    private static readonly OrderPhysicalStatus[] ReturnStatuses =
        { OrderPhysicalStatus.ReturnPending, OrderPhysicalStatus.ReturnFail };

    private static readonly OrderPhysicalStatus[] ActiveStatuses =
        PickupStatuses.Concat(DeliveryStatuses).Concat(ReturnStatuses).ToArray();

    public static Expression<Func<OrderOps, bool>> IsActive { get; } =
        o => ActiveStatuses.Contains(o.PhysicalStatus);

    /// <summary>
    /// The filter of one group, or null for a blank or unknown group (no group filter).
    /// </summary>
    public static Expression<Func<OrderOps, bool>>? ForGroup(string? group)
    {
        var statuses = group?.Trim().ToLowerInvariant() switch
        {
            "pickup" => PickupStatuses,
            "delivery" => DeliveryStatuses,
            "return" => ReturnStatuses,
            _ => null
        };
        if (statuses == null)
        {
            return null;
        }
        return o => statuses.Contains(o.PhysicalStatus);
    }
}

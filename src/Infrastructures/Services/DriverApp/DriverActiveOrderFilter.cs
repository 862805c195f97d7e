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

    // A return stays physically ReturnPending once taken (Returning); it is in hand only while
    // not yet taken, as the driver dashboard's to-return count takes it.
    private static readonly OrderStatus[] ReturnNotTakenStatuses =
        { OrderStatus.ReturnedFail, OrderStatus.ReturningFail };

    private static readonly OrderPhysicalStatus[] ActiveStatuses =
        PickupStatuses.Concat(DeliveryStatuses).Concat(ReturnStatuses).ToArray();

    public static Expression<Func<OrderOps, bool>> IsActive { get; } = In(ActiveStatuses);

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
        return In(statuses);
    }

    private static Expression<Func<OrderOps, bool>> In(OrderPhysicalStatus[] statuses) =>
        o => statuses.Contains(o.PhysicalStatus)
             && (!ReturnStatuses.Contains(o.PhysicalStatus) || ReturnNotTakenStatuses.Contains(o.Status));
}

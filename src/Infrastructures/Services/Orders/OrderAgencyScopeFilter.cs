using Lada.Framework.Data.Domains.Orders;
using System.Linq.Expressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders;

/// <summary>
/// Lọc đơn hàng theo từng cột gắn với một đại lý.
/// WHERE của 1 cột KHÔNG kèm điều kiện cột khác của cùng đại lý / cùng nhân sự
/// → 1 đơn phải xuất hiện ở TẤT CẢ cột gắn đại lý đó, nhiều dòng/đơn.
/// </summary>
public static class OrderAgencyScopeFilter
{
    public static IQueryable<Order> Apply(
        IQueryable<Order> orders, OrderAgencyScope scope, int agencyId,
        IQueryable<Lada.Framework.Data.Domains.Identity.User> users,
        IQueryable<OrderTrack> tracks)
    {
        // A non-positive agency id yields an empty query rather than all orders, so an unset
        // agency never widens the result.
        if (agencyId <= 0) return orders.Where(o => false);

        // Kept as an unexecuted subquery, so Contains below translates to SQL IN instead of
        // loading staff ids into memory.
        var staffIds = users.Where(u => u.AgencyId == agencyId).Select(u => u.Id);

        // Each column tests only its own field, so one order can match several columns of the same
        // agency.
        return scope switch
        {
            // Cột «ĐL lấy hàng»
            OrderAgencyScope.ExpectPickup =>
                orders.Where(o => o.OrderOps.ExpectAgencyPickupId == agencyId),
            // Cột «Đã lấy hàng»
            OrderAgencyScope.PickedUp =>
                orders.Where(o => o.OrderOps.AgencyPickedupId == agencyId),
            // Cột «ĐL giao hàng»
            OrderAgencyScope.ExpectDelivery =>
                orders.Where(o => o.OrderOps.ExpectAgencyDeliveryId == agencyId),
            // Cột «Nhận từ hub»
            OrderAgencyScope.ReceivedFromHub =>
                orders.Where(o => tracks.Any(t =>
                    t.OrderId == o.Id && (int)t.TrackActionType == 7 &&
                    (t.AgencyId == agencyId ||
                     ((t.AgencyId == null || t.AgencyId == 0) && staffIds.Contains(t.CreatedBy))))),
            // Cột «Đã tạo»
            OrderAgencyScope.CreatedByStaff =>
                orders.Where(o => o.CreatedAgencyId == agencyId
                               || (o.CreatedAgencyId == null && staffIds.Contains(o.CreatedBy))),
            _ => orders.Where(o => false),
        };
    }

    public static OrderAgencyScope Parse(object? value)
    {
        // Accepts any value whose text parses to a defined enum number, e.g. "2" or 2; anything
        // else falls back.
        if (value != null && int.TryParse(value.ToString(), out var i)
                          && Enum.IsDefined(typeof(OrderAgencyScope), i))
            return (OrderAgencyScope)i;
        return OrderAgencyScope.ExpectPickup;
    }
}

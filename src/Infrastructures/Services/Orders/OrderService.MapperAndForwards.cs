using AutoMapper;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders;

public partial class OrderService : IOrderService
{
    /// <summary>The program's one mapper, built from every profile.</summary>
    private static IMapper _mapper => AutoMapperConfig.Mapper;

    /// <summary>
    /// The order detail with its units, as GetOrderDetailAsync builds it (the interface's name for
    /// it; the other copy of this method, in OrderService.DetailWithUnits.cs, fills a detail model
    /// this program does not have).
    /// </summary>
    public Task<DTO.Models.Orders.Detail.OrderDetailWithUnitsModel> OrderDetailByCodeWithUnits(
        string code, Lada.Framework.Infrastructures.CurrentUser currentUser)
        => GetOrderDetailAsync(code, currentUser);

    /// <summary>
    /// Applies the order-list filters of the table's predicate object to an already scoped query
    /// and returns the mapped page.
    /// </summary>
    private Task<SmartTableResult<OrderItem>> SearchFilteredAsync(IQueryable<Order> query, SmartTableParam param)
        => GetOrdersBySmartableAsync(query, param, CancellationToken.None);
}

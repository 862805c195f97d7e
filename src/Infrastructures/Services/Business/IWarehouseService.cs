/*
 * Records warehouse inbound of orders and helps find them by driver. It searches an agency's
 * drivers by an optional keyword and lists inbound orders for a driver user id; both reads are
 * paged with defaults of page 1 and size 10.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Warehouse;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Warehouses;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Business;

namespace Soldevel.BackEnd.Infrastructures.Services.Business;

public interface IWarehouseService
{
    Task<InboundResult> Inbound(InboundModel model);
    Task<List<DriverInfoItem>> SearchDriversAsync(int agencyId, string? keyword = null, int pageNumber = 1, int pageSize = 10);
    Task<List<InboundOrderItem>> GetInboundOrdersByDriversAsync(int userId, int pageNumber = 1, int pageSize = 10);
}

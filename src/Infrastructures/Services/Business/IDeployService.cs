/*
 * Drives the dispatch of orders to drivers. It reads deploy locations and order lists, assigns or
 * unassigns pickup, delivery and transit work, reorders orders, geocodes addresses, and marks
 * orders for return. Several reads exist in two forms: one takes explicit order and physical
 * statuses, the other a DeployType with an agency id. Order lists by type also take an optional
 * list of agency ids. Calls that change data carry the updating user's id and optional name,
 * either as parameters or inside the model.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Business;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Business;

public interface IDeployService
{
    /// <summary>
    /// Single physical status form; the overload below takes a list of physical statuses and a
    /// nullable agency id.
    /// </summary>
    Task<List<DeployLocationItem>> GetDeployLocations(
        List<Lada.Framework.Data.Enums.OrderStatus> statuses,
        Lada.Framework.Data.Enums.OrderPhysicalStatus physicalStatus,
        Lada.Framework.Data.Enums.AddressType addressType);

    Task<List<DeployLocationItem>> GetDeployLocations(
        List<Lada.Framework.Data.Enums.OrderStatus> statuses,
        List<Lada.Framework.Data.Enums.OrderPhysicalStatus> physicalStatuses,
        Lada.Framework.Data.Enums.AddressType addressType,
        int? agencyId);

    Task<SmartTableResult<OrderItem>> GetDeployOrders(SmartTableParam param);

    /// <summary>
    /// assign pickup to driver
    /// </summary>
    Task<AssignResult> AssignPickup(AssignModel model);

    Task<AssignResult> UnAssignPickup(AssignModel model);

    /// <summary>
    /// Paged read with defaults of page 1, size 10 and agencyId 0, returning the page's items
    /// together with the total count.
    /// </summary>
    Task<(List<DeployMonitorItem> Items, int TotalCount)> GetDeployMonitor(int pageNumber = 1, int pageSize = 10, int agencyId = 0);

    Task<SmartTableResult<OrderItem>> GetDeployDetail(SmartTableParam param);

    /// <summary>
    /// Geocodes the addresses by id and records who made the update.
    /// </summary>
    Task<List<AddressCoordItem>> GeocodeOrderAddresses(List<int> addressIds, int updatedBy, string? updatedByUserName);

    Task<AssignResult> AssignDelivery(AssignModel model);
    Task<AssignResult> AssignTransit(AssignModel model);
    Task<BaseResult> ReorderOrders(ReorderModel model, int updatedBy, string? updatedByUserName);

    /// <summary>
    /// DeployType form of the location read, scoped by a required agency id.
    /// </summary>
    Task<List<DeployLocationItem>> GetDeployLocations(Lada.Framework.Data.Enums.DeployType deployType, int agencyId);
    /// <summary>
    /// agencyId is required while agencyIds is nullable, so the list can be omitted.
    /// </summary>
    Task<SmartTableResult<OrderItem>> GetDeployOrders(Lada.Framework.Data.Enums.DeployType deployType, SmartTableParam param, int agencyId, List<int>? agencyIds);
    /// <summary>
    /// DeployType form of assignment, alongside the dedicated AssignPickup, AssignDelivery and
    /// AssignTransit calls that take the same AssignModel.
    /// </summary>
    Task<AssignResult> Assign(Lada.Framework.Data.Enums.DeployType deployType, AssignModel model);
    /// <summary>
    /// agencyId is required; returnAgencyId defaults to null and can be left out.
    /// </summary>
    Task<BaseResult> SetOrderReturn(
        List<int> orderIds,
        int updatedBy,
        string? updatedByUserName,
        int agencyId,
        int? returnAgencyId = null);
    Task<List<ReturnAgencyOptionItem>> GetReturnAgencyOptionsAsync();
}

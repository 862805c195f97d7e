/*
 * Lists the orders that can be deployed for a given deploy type, paged and sorted for the grid.
 * The deploy type selects a configuration from DeployConfigFactory. That configuration decides
 * whether the address-level sort is forced, and it supplies the not-done statuses and
 * managed-agency SQL that GetOrderValidCondition applies together with agencyIds.
 */
using System.Data;
using System.Text.Json;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Business;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Business;

public partial class DeployService : IDeployService
{
    /// <summary>
    /// Lấy danh sách đơn hàng đủ điều kiện triển khai
    /// </summary>
    public async Task<SmartTableResult<OrderItem>> GetDeployOrders(
        DeployType deployType,
        SmartTableParam? param,
        int agencyId,
        List<int> agencyIds)
    {
        // Supplies the sort flag and the two filter inputs used below.
        var config = DeployConfigFactory.Get(deployType);

        // Khi không cuộn và không giới hạn số bản ghi: sắp xếp mặc định theo AddressLevelType rồi Id (giảm dần).
        if (config.UseAddressLevelPriorityOrderSort && (param?.Scroll == null && param?.TopRecords == null))
        {
            // The forced sort applies only to a plain page request, one with neither Scroll nor
            // TopRecords set. It replaces any client sort with AddressLevelType descending, then
            // Id descending as the tie-breaker. With a null param or null SortItems these calls do
            // nothing.
            param?.SortItems?.Clear();
            param?.SortItems?.Add(new SmartTableSortItem
            {
                ColumnName = "AddressLevelType",
                SortAscending = false
            });
            param?.SortItems?.Add(new SmartTableSortItem
            {
                ColumnName = "Id",
                SortAscending = false
            });
        }

        // Only orders in WaitingAssign are listed. updatedBy 0 and the many null filters leave
        // those conditions unapplied, as far as GetOrderValidCondition treats them.
        var result = await _orderRepository.GetPagedResultAsync(
            param,
            query => query.GetOrderValidCondition(
                managedAgencyIds: agencyIds,
                updatedBy: 0,
                physicalStatuses: new List<OrderPhysicalStatus> { OrderPhysicalStatus.WaitingAssign },
                cod: null,
                searchKey: null,
                fromTime: null!,
                toTime: null!,
                selectedTimes: null,
                statuses: null,
                routeStatuses: null,
                pickupRouteLoadState: null,
                deliveryRouteLoadState: null,
                warehouseMovementStates: null,
                warehouseSpaceStates: null,
                fromWeight: null,
                toWeight: null,
                isAll: null,
                isPaid: null,
                orderFinStatus: null,
                orderType: null,
                orderGroup: null,
                senderRoutePlanId: null,
                receiverRoutePlanId: null,
                identifiedRouteId: null,
                visitLogState: null,
                lockType: null,
                noteIssue: null,
                cityId: null,
                districtId: null,
                wardId: null,
                importBatchId: null,
                importRow: null,
                issueType: null,
                issueResolvedState: null,
                issueTaskMention: null,
                notDonePhysicalStatuses: config.NotDonePhysicalStatuses,
                managedAgencySql: config.ManagedAgencySql
            )
        );

        // The paged result is returned as the repository produced it, with no further processing.
        return result;
    }
}

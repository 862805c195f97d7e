/*
 * Part of DeployService that saves a driver-facing display order for orders, fills expected agency
 * names on order items, and declares two private helper types. ReorderOrders loads the requested
 * orders with their OrderOps through the EF repository. It stamps each matched order with the new
 * position and updater details, then saves them all in one UpdateAsync call.
 * PopulateExpectAgencyNames gathers the positive pickup, delivery and return agency ids, reads
 * their names with one Dapper query into AgencyNameDto rows, and writes matches back onto the
 * items in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Results.GoogleMap;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Business;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;

namespace Soldevel.BackEnd.Infrastructures.Services.Business
{
    public partial class DeployService : IDeployService
    {
        /// <summary>
        /// Sắp xếp lại thứ tự hiển thị của đơn hàng trong danh sách trạm cho tài xế
        /// </summary>
        public async Task<BaseResult> ReorderOrders(
            ReorderModel model,
            int updatedBy,
            string updatedByUserName)
        {
            var result = new BaseResult { Result = Result.Success };

            // A null or empty list is rejected before any database access.
            if (model.Items == null || !model.Items.Any())
            {
                result.Result = Result.ModelNotValid;
                result.Message = "Danh sách sắp xếp không được để trống";
                return result;
            }

            try
            {
                // OrderOps is included because DisplayOrder lives there; if an OrderId appears
                // twice, the later item wins since the loop applies items in sequence.
                var orderIds = model.Items.Select(i => i.OrderId).ToList();
                var orders = await _orderRepository.Query()
                    .Include(o => o.OrderOps)
                    .Where(o => orderIds.Contains(o.Id)).ToListAsync();

                // Fails only when none of the ids exist; when some match, unknown ids are skipped
                // silently in the loop.
                if (!orders.Any())
                {
                    result.Result = Result.ModelNotValid;
                    result.Message = "Không tìm thấy đơn hàng nào để sắp xếp";
                    return result;
                }

                // One timestamp is shared so every row touched by this call gets the same
                // UpdatedTime.
                var now = DateTimeHelper.CurrentTime();
                foreach (var item in model.Items)
                {
                    var order = orders.FirstOrDefault(o => o.Id == item.OrderId);
                    // Orders without OrderOps are left unchanged here but are still passed to
                    // UpdateAsync.
                    if (order?.OrderOps != null)
                    {
                        order.OrderOps.DisplayOrder = item.DisplayOrder;
                        order.OrderOps.UpdatedBy = updatedBy;
                        order.OrderOps.UpdatedByUserName = updatedByUserName;
                        order.OrderOps.UpdatedTime = now;

                        order.UpdatedBy = updatedBy;
                        order.UpdatedByUserName = updatedByUserName;
                        order.UpdatedTime = now;
                    }
                }

                await _orderRepository.UpdateAsync(orders);
            }
            catch (Exception ex)
            {
                // Errors from the query or the save are not rethrown; the caller gets SystemError
                // with the exception text appended.
                result.Result = Result.SystemError;
                result.Message = "Lỗi hệ thống khi lưu thứ tự hiển thị: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Điền tên Đại lý và Bưu cục dự kiến vào danh sách mã vận đơn
        /// </summary>
        private async Task PopulateExpectAgencyNames(List<OrderItem> items)
        {
            if (items == null || !items.Any())
            {
                return;
            }

            // Ids of zero or less mean no agency and are dropped; Distinct keeps each agency once,
            // e.g. pickup 5, delivery 5, return 0 gives [5].
            var ids = items
                .Where(o => o.OrderOps != null)
                .SelectMany(o => new[] { o.OrderOps.ExpectAgencyPickupId, o.OrderOps.ExpectAgencyDeliveryId, o.OrderOps.ExpectAgencyReturnId })
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            // Skips the database round trip when no item has an agency id.
            if (ids.Any())
            {
                // Dapper expands the list parameter into the IN clause.
                var rows = await _dbConnection.QueryAsync<AgencyNameDto>(
                    "SELECT Id, Name FROM Agency WHERE Id IN @Ids",
                    new { Ids = ids });

                var dict = rows.ToDictionary(x => x.Id, x => x.Name);

                foreach (var item in items)
                {
                    if (item.OrderOps != null)
                    {
                        // An id with no Agency row leaves that name as it was.
                        if (item.OrderOps.ExpectAgencyPickupId > 0 && dict.TryGetValue(item.OrderOps.ExpectAgencyPickupId, out var pk))
                        {
                            item.OrderOps.ExpectAgencyPickupName = pk;
                        }

                        if (item.OrderOps.ExpectAgencyDeliveryId > 0 && dict.TryGetValue(item.OrderOps.ExpectAgencyDeliveryId, out var dl))
                        {
                            item.OrderOps.ExpectAgencyDeliveryName = dl;
                        }

                        if (item.OrderOps.ExpectAgencyReturnId > 0 && dict.TryGetValue(item.OrderOps.ExpectAgencyReturnId, out var rt))
                        {
                            item.OrderOps.ExpectAgencyReturnName = rt;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Couples an order with its track model and a deferred update; ApplyChanges runs that
        /// update only when the caller invokes it.
        /// </summary>
        private sealed record AssignItem(Order Order, OrderTrackModel Track, Action Apply)
        {
            public void ApplyChanges() => Apply();
        }

        /// <summary>
        /// Dapper maps the Id and Name columns onto these properties by name.
        /// </summary>
        private class AgencyNameDto
        {
            public int Id { get; set; }
            public string? Name { get; set; }
        }
    }
}

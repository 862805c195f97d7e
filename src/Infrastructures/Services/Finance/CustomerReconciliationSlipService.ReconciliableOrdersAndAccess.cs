/*
 * Lists a customer's orders that can go onto a reconciliation slip, after checking that the
 * customer exists and that the requesting user may see it. The stored procedure
 * sp_GetReconciliableOrdersByCustomer supplies the rows. Each row becomes a detail item whose
 * status text and CSS tag class come from the order and physical status enum values. When the
 * franchise debt service is present, orders it reports as franchise-seller orders are flagged as
 * excluded unless its slip plan includes them. CoQuyenTruyCapKhachHangAsync grants access from the
 * user's resolved visibility: unrestricted users pass, empty visibility fails, and otherwise the
 * customer's manager or an undeleted co-manager must be among the visible staff.
 */
using Dapper;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Extensions;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Linq.Expressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    public partial class CustomerReconciliationSlipService : ICustomerReconciliationSlipService
    {
        /// <summary>
        /// Both an unknown customer and a user without access raise a plain Exception, so callers
        /// cannot tell the two apart by exception type. A customer with no qualifying orders yields
        /// an empty list, not an error.
        /// </summary>
        public async Task<List<CustomerReconciliationSlipDetailItem>> GetReconciliableOrdersAsync(int customerId, int userId)
        {
            var customer = await _customerRepository.GetByIdAsync(customerId);
            if (customer == null)
            {
                throw new Exception("Khách hàng không tồn tại");
            }

            // The manager id is read from the loaded customer, so the existence check above has to
            // run first.
            var hasAccess = await CoQuyenTruyCapKhachHangAsync(customer.ManagerId, customerId, userId);
            if (!hasAccess)
            {
                throw new Exception("Bạn không có quyền truy cập dữ liệu khách hàng này");
            }

            var parameters = new DynamicParameters();
            parameters.Add("@CustomerId", customerId);

            // Only the customer id is passed, so the stored procedure alone decides which orders
            // count as reconciliable.
            var results = await _dbConnection.QueryAsync<ReconciliableOrderSpResult>(
                "sp_GetReconciliableOrdersByCustomer",
                parameters,
                commandType: CommandType.StoredProcedure);

            // Hàm _dbConnection.QueryAsync trả về kết quả chứa các item là "ReconciliableOrderSpResult"
            // Vậy mà để bám theo giao diện của CustomerReconciliationSlip nên cần đổi nó thành CustomerReconciliationSlipDetailItem
            var items = results.Select(x => new CustomerReconciliationSlipDetailItem
            {
                OrderId = x.OrderId,
                OrderCode = x.OrderCode,
                PartnerCode = x.PartnerCode,
                CustomerCode = x.CustomerCode,
                AppliedCodAmount = x.AppliedCodAmount,
                AppliedFeeAmount = x.AppliedFeeAmount,
                NetAmount = x.NetAmount,
                DeliveredDate = x.DeliveredDate,
                CodCollectedDate = x.CodCollectedDate,

                OrderStatus = ((OrderStatus)x.OrderStatus).GetDescription(),
                OrderStatusCssClass = ((OrderStatus)x.OrderStatus).GetStatusTagClass(),
                PhysicalStatus = ((OrderPhysicalStatus)x.PhysicalStatus).GetDescription(),
                PhysicalStatusCssClass = ((OrderPhysicalStatus)x.PhysicalStatus).GetPhysicalStatusTagClass(),

                ChargeWeight = x.ChargeWeight,
                ShippingFee = x.ShippingFee,
                SenderAddress = x.SenderAddress,
                SenderName = x.SenderName,
                SenderPhone = x.SenderPhone,
                DeliveryAddress = x.DeliveryAddress,
                ReceiverName = x.ReceiverName,
                ReceiverPhone = x.ReceiverPhone,
                Note = x.Note,
                ProductInfo = x.ProductInfo
            }).ToList();

            // ============================================================
            // TÁCH ĐƠN NHƯỢNG QUYỀN: đơn do bưu cục nhượng quyền bán (họ là người bán),
            // không phải COD giao thành công do công ty chi hộ.
            // → Đánh dấu FranchiseExcluded cho các đơn nhượng quyền không nằm trong kế hoạch phí bù.
            // ============================================================
            if (_franchiseDebts != null && items.Count > 0)
            {
                // All ids are sent in a single call rather than one call per order.
                var orderIds = items.Select(i => i.OrderId).ToList();
                var franchiseOrders = await _franchiseDebts.FindFranchiseSellerOrderIdsAsync(orderIds);
                if (franchiseOrders.Count > 0)
                {
                    // Only franchise orders with a positive applied COD amount are offered to the
                    // planner. Franchise orders with zero COD are never passed to it.
                    var candidateIds = items.Where(i => franchiseOrders.Contains(i.OrderId) && i.AppliedCodAmount > 0)
                                            .Select(i => i.OrderId).ToList();
                    // Ước phí bù dự kiến cho phiếu này.
                    var plan = candidateIds.Count > 0
                        ? await _franchiseDebts.PlanSlipAsync(customerId, candidateIds)
                        : new Soldevel.BackEnd.Infrastructures.Services.Network.FranchiseSlipPlan();
                    // A franchise order stays included only if the plan holds its id. For example,
                    // with franchise orders 5 and 7 and only 5 in plan.Orders, order 7 is flagged.
                    // Non-franchise orders are never touched here.
                    foreach (var item in items.Where(i => franchiseOrders.Contains(i.OrderId) && !plan.Orders.ContainsKey(i.OrderId)))
                    {
                        item.FranchiseExcluded = true;
                        item.FranchiseNote = "Đơn do bưu cục nhượng quyền bán, không phải COD giao thành công — cước khách trả thẳng bưu cục, không đối soát với VEXO.";
                    }
                }
            }

            return items;
        }

        private async Task<bool> CoQuyenTruyCapKhachHangAsync(int customerManagerId, int customerId, int userId)
        {
            // Visibility is resolved once per call from the user id alone. The customer only
            // matters in the checks that follow.
            var visibility = await _visibilityResolver.ResolveAsync(userId);
            if (visibility.Unrestricted)
            {
                return true;
            }

            if (visibility.IsEmpty)
            {
                return false;
            }

            // Turning the ids into a list lets the in-memory manager check and the database query
            // below both use the same set.
            var visibleIds = visibility.VisibleStaffIds.ToList();
            if (visibleIds.Contains(customerManagerId))
            {
                return true;
            }

            // Entity Framework Core turns Contains on the local list into an IN filter. Co-manager
            // rows marked deleted never grant access.
            return await _coManagerRepository.Query()
                .AnyAsync(cm => cm.CustomerId == customerId && visibleIds.Contains(cm.UserId) && !cm.IsDeleted);
        }
    }
}

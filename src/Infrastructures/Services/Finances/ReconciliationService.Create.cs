/*
 * Creates a reconciliation for one customer from a chosen set of orders, checking each input in
 * turn and stopping at the first failure with an InvalidData result and a message. It validates
 * the model, loads the customer, checks the caller's access, checks the optional VAT record and
 * the franchise-seller restriction, and loads the orders, which must all match the customer, the
 * cash-collection type and the expected COD stage. Inside one transaction it inserts the header,
 * one line per order, and moves each order's finance stage forward. After commit it writes one
 * order track per order and returns the mapped reconciliation.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

public partial class ReconciliationService : IReconciliationService
{
    public async Task<ReconciliationResult> Create(CreateReconciliationModel model)
    {
        // The result starts as Success; every failure path below overwrites Result and Message and
        // returns early, so reaching the end means success.
        var result = new ReconciliationResult { Result = Lada.Framework.DTO.Result.Success };

        try
        {
            // Validate
            var errors = model.Validate();
            // All validation errors are reported together, for example errors "A" and "B" give the
            // message "A; B".
            if (errors.Any())
            {
                result.Result = Lada.Framework.DTO.Result.InvalidData;
                result.Message = string.Join("; ", errors);
                return result;
            }

            // Kiểm tra khách hàng
            var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == model.CustomerId);
            if (customer == null)
            {
                result.Result = Lada.Framework.DTO.Result.InvalidData;
                result.Message = "Không tìm thấy khách hàng";
                return result;
            }

            //check quyền khách hàng
            var checkPermissionCustomer =
                await CoQuyenTruyCapKhachHangAsync(customer.ManagerId, model.CustomerId, model.CreatedBy);
            // The check receives the customer's manager, the customer and the creating user; a
            // false answer stops creation before any order is read.
            if (!checkPermissionCustomer)
            {
                result.Result = Lada.Framework.DTO.Result.InvalidData;
                result.Message = "Bạn chỉ được phép tạo đối soát với khách hàng trong phạm vi quản lý của mình";
                return result;
            }
            
            // Lấy thông tin VAT info (nếu có)
            if (model.VatInfoId != null)
            {
                // The VAT record is looked up only among this customer's own VAT records, so an id
                // that belongs to another customer is rejected like a missing one; the record is
                // used only as an existence check.
                var vatInfo = await _customerRepository.Query()
                    .Where(c => c.Id == model.CustomerId)
                    .SelectMany(c => c.VatInfos)
                    .FirstOrDefaultAsync(v => v.Id == model.VatInfoId.Value);
                
                if (vatInfo == null)
                {
                    result.Result = Lada.Framework.DTO.Result.InvalidData;
                    result.Message = "Không tìm thấy thông tin xuất hóa đơn VAT";
                    return result;
                }
                
                
            }
            
            // Lấy đơn hàng
            var ordersQuery = _orderRepository.Query()
                .Include(o => o.OrderFin)
                .Include(o => o.OrderOps)
                .Where(o => model.OrderIds.Contains(o.Id) 
                    && o.CustomerId == model.CustomerId
                    && (int)o.OrderFin.CodStage == (int)DTO.Enums.OrderStage.NovaReceivedReconciliation);
            
            //case đối soát COD: 
            if (model.Type == ReconciliationType.HaveCOD)
            {
                // Cash-collection reconciliations take only orders with a positive collect amount,
                // and NoCOD takes only those with zero; any other type adds no amount filter.
                ordersQuery = ordersQuery.Where(o => o.OrderFin.CollectAmount > 0);
            }
            //case đối soát không thu hộ tiền
            else if (model.Type == ReconciliationType.NoCOD)
            {
                ordersQuery = ordersQuery.Where(o => o.OrderFin.CollectAmount == 0);
            }

            var orders = await ordersQuery.ToListAsync();
            // Every requested id must survive all filters, for example 3 ids with 2 matching
            // orders is rejected; a repeated id also fails, because ids [5, 5] return one order
            // against a count of two.
            if (orders.Count != model.OrderIds.Count)
            {
                result.Result = Lada.Framework.DTO.Result.InvalidData;
                result.Message = "Một số đơn hàng không hợp lệ hoặc không thể đối soát";
                return result;
            }

            // With no franchise dependency set, this check is skipped entirely; otherwise any
            // order sold by a franchise seller rejects the whole request and the message lists
            // those orders' codes.
            if (_franchiseDebts != null)
            {
                var franchiseOrders = await _franchiseDebts.FindFranchiseSellerOrderIdsAsync(
                    orders.Select(o => o.Id).ToList());
                if (franchiseOrders.Count > 0)
                {
                    result.Result = Lada.Framework.DTO.Result.InvalidData;
                    result.Message = "Đơn " + string.Join(", ", orders
                        .Where(o => franchiseOrders.Contains(o.Id))
                        .Select(o => o.Code))
                        + " do bưu cục nhượng quyền bán — lập phiếu ở màn Phiếu đối soát.";
                    return result;
                }
            }
            
            // Tạo mã đối soát
            var reconciliationCode = await GenerateReconciliationCode();
            
            // Tính tổng
            var totalCodAmount = orders.Sum(o => o.OrderFin?.CollectAmount ?? 0);
            // Totals add the per-order finance values, treating a missing finance record as zero,
            // for example collect amounts 100 and 200 give a COD total of 300.
            var totalFeeAmount = orders.Sum(o => o.OrderFin?.TotalFee ?? 0);
            var netAmount = orders.Sum(o => o.OrderFin?.ReconciliationAmount ?? 0);

            // Tạo đối soát
            var reconciliation = new Reconciliation
            {
                Code = reconciliationCode,
                CustomerId = model.CustomerId,
                FromDate = model.FromDate,
                ToDate = model.ToDate,
                TotalCodAmount = totalCodAmount,
                TotalFeeAmount = totalFeeAmount,
                NetAmount = netAmount,
                OrderCount = orders.Count,
                Status = model.AutoConfirm ? ReconciliationStatus.Confirmed : ReconciliationStatus.Draft,
                Type = model.Type,
                VatInfoId = model.VatInfoId,
                BankAccountNumber = model.BankAccountNumber,
                BankAccountHolderName = model.BankAccountHolderName,
                BankCode = model.BankCode,
                BankName = model.BankName,
                BankBranchName = model.BankBranchName,
                BankBranchAddress =  model.BankBranchAddress,
                Note = model.Note,
                TransferInfo =  model.TransferInfo,
                CreatedBy = model.CreatedBy,
                CreatedByUserName = model.CreatedByUsername
            }.UpdateCommonInt(model.CreatedBy, model.CreatedByUsername);
            
            // Auto-confirmed reconciliations record the creator as approver, matching the
            // Confirmed status set above; drafts leave approval empty.
            if (model.AutoConfirm)
            {
                reconciliation.ApprovedBy = model.CreatedBy;
                reconciliation.ApprovedByUsername = model.CreatedByUsername;
            }

            // Async flow is enabled so the ambient transaction follows the awaits below; the
            // header, the lines and the stage updates all run inside it.
            using var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled);
            // The header is inserted first because each line below reads reconciliation.Id after
            // this call.
            await _reconciliationRepository.InsertAsync(reconciliation);

            // Tạo chi tiết đối soát
            foreach (var order in orders)
            {
                // Each line copies the order's own amounts with the same zero defaults as the
                // header totals, so the lines add up to the header figures.
                var reconciliationOrder = new ReconciliationOrder
                {
                    ReconciliationId = reconciliation.Id,
                    OrderId = order.Id,
                    OrderCode = order.Code,
                    PartnerCode = order.PartnerCode,
                    CodAmount = order.OrderFin?.CollectAmount ?? 0,
                    FeeAmount = order.OrderFin?.TotalFee ?? 0,
                    NetAmount = order.OrderFin?.ReconciliationAmount ?? 0,
                    DeliveredDate = null,
                    CodCollectedDate = order.OrderFin?.CodCollectedTime,
                    ChargeWeight = order.OrderFin?.ChargeWeight ?? 0,
                    ShippingFee = order.OrderFin?.Fee ?? 0,
                    DeliveryAddress = "",
                    ReceiverName = "",
                    ReceiverPhone = ""
                }.UpdateCommonInt(model.CreatedBy, model.CreatedByUsername);

                await _reconciliationOrderRepository.InsertAsync(reconciliationOrder);
            }

            // Cập nhật trạng thái đối soát bảng OrderFin
            foreach (var order in orders)
            {
                // Orders without a finance record get a line but no stage change.
                if (order.OrderFin == null)
                    continue;

                // Moving the stage away from the one the order query requires keeps these orders
                // from being picked up by a later Create.
                order.OrderFin.CodStage = OrderFinEnum.OrderCodStage.ReconciliationBeReceived; // Đã được đối soát
                order.OrderFin.UpdateCommonInt(model.CreatedBy, model.CreatedByUsername);
                await _orderFinRepository.UpdateAsync(order.OrderFin);
            }

            // Without Complete the scope rolls back when disposed, discarding the header, lines
            // and stage updates.
            scope.Complete();
            scope.Dispose();
            
            // Tạo track cho từng đơn: được đưa vào phiếu đối soát
            var trackModels = new List<OrderTrackModel>();
            // Tracks are built only after commit and carry the new reconciliation code in their
            // name so each order's history points to it.
            foreach (var order in orders)
            {
                var track = new OrderTrackModel
                {
                    OrderId = order.Id,
                    OrderCode = order.Code,
                    Name = $"Đơn hàng được đưa vào đối soát {reconciliationCode}",
                    OrderTrackType = OrderTrackType.Reconcile,
                    TrackActionType = TrackActionType.SystemReconcile,
                    PicId = model.CreatedBy,
                    PicUserName = model.CreatedByUsername,
                    UpdatedBy = model.CreatedBy,
                    UpdatedByUserName = model.CreatedByUsername,
                    ActionSource = ActionSource.Webapp,
                    PhoneContact = ""
                };
                trackModels.Add(track);
            }

            // The track service is called once with all tracks, and not at all when the list is
            // empty.
            if (trackModels.Any())
                await _orderTrackService.CreateAsync(trackModels);

            result.Message = "Tạo đối soát thành công";
            // The customer already loaded above is attached so the mapped item can include it
            // without another query.
            reconciliation.Customer = customer;
            result.Data = reconciliation.ToItem();
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown after some records were written, is reported as
            // invalid data with the exception message; the header, lines and finance stage changes
            // are committed together, so a failure among them undoes all of them.
            result.Result = Lada.Framework.DTO.Result.InvalidData;
            // The exception text is appended to a fixed prefix so the caller sees what failed.
            result.Message = $"Lỗi khi tạo đối soát: {ex.Message}";
        }

        return result;
    }
}

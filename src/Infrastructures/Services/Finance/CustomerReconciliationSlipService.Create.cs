using AutoMapper;
using Lada.Framework.Data.Constants;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Media;
using Soldevel.BackEnd.Infrastructures.Extensions;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance;

/// <summary>
/// Service quản lý Phiếu đối soát khách hàng
/// </summary>
public partial class CustomerReconciliationSlipService : ICustomerReconciliationSlipService
{
    /// <summary>
    /// Creates a slip, pending approval, for the given customer's orders and returns its id. Every check runs
    /// before anything is written. Failures after the slip insert undo only the slip and the
    /// franchise reservation.
    /// </summary>
    public async Task<int> CreateSlipAsync(
        CreateCustomerReconciliationSlipModel model,
        Lada.Framework.Infrastructures.CurrentUser currentUser)
    {
        // 1. Kiểm tra khách hàng có tồn tại không
        var customer = await _customerRepository.GetByIdAsync(model.CustomerId)
            ?? throw new Exception("Khách hàng không tồn tại");

        // 2. Kiểm tra quyền truy cập khách hàng
        var canAccessCustomer = await CoQuyenTruyCapKhachHangAsync(customer.ManagerId, model.CustomerId, currentUser.UserId);
        if (!canAccessCustomer)
        {
            throw new Exception("Bạn chỉ được tạo phiếu cho khách hàng trong phạm vi quản lý của mình");
        }

        // 3. Kiểm tra tất cả OrderIds có tồn tại và thuộc về CustomerId không
        var orders = await _orderRepository.Query()
            .Include(x => x.OrderFin)
            .Include(x => x.Addresses)
            .Where(x => model.OrderIds.Contains(x.Id))
            .ToListAsync();

        // A count mismatch also fires when model.OrderIds holds a duplicate id, because the query
        // returns each order once.
        if (orders.Count != model.OrderIds.Count)
        {
            throw new Exception("Một số đơn hàng không tồn tại");
        }

        // Kiểm tra tất cả đơn hàng có thuộc về khách hàng này không
        if (orders.Any(o => o.CustomerId != model.CustomerId))
        {
            throw new Exception("Đơn hàng không thuộc khách hàng này");
        }

        // Check trùng lặp orders đã có trong phiếu chưa (chỉ check phiếu chưa bị xóa)
        var existingOrderIds = await _slipDetailRepository.Query()
            .Include(x => x.CustomerReconciliationSlip)
            .Where(x => model.OrderIds.Contains(x.OrderId)
                     && x.CustomerReconciliationSlip.Status != CustomerReconciliationSlipStatus.Deleted)
            .Select(x => x.OrderId)
            .ToListAsync();

        // Orders on a slip in Deleted status may be reused. Orders on a slip in any other status
        // block the whole request.
        if (existingOrderIds.Any())
        {
            throw new Exception($"Đơn hàng {string.Join(", ", existingOrderIds)} đã nằm trong phiếu đối soát khác");
        }

        // 4. Tính tổng tiền và xác định loại phiếu
        var franchisePlan = new FranchiseSlipPlan();

        // 4b. Phiếu công nợ phí hoàn — bưu cục nhượng quyền.
        // Chỉ chạy khi FranchiseDebtService resolve được; nếu không thì hoạt động như cũ.
        if (_franchiseDebts != null)
        {
            // Franchise handling runs only when the franchise debt service is present. Without it,
            // franchisePlan stays empty and no offset is recorded.
            var orderIds = orders.Select(o => o.Id).ToList();
            var franchiseOrders = await _franchiseDebts.FindFranchiseSellerOrderIdsAsync(orderIds);
            if (franchiseOrders.Count > 0)
            {
                franchisePlan = await _franchiseDebts.PlanSlipAsync(model.CustomerId, orderIds);

                // Franchise-sold orders must have partner LAD. One order with another partner
                // rejects the whole slip.
                var franchiseNonCod = orders
                    .Where(o => franchiseOrders.Contains(o.Id) && o.PartnerCode != OrderPartners.LAD)
                    .Select(o => o.Code)
                    .ToList();
                if (franchiseNonCod.Count > 0)
                {
                    throw new Exception($"Đơn {string.Join(", ", franchiseNonCod)} do bưu cục nhượng quyền bán: chỉ đối soát với LADA đơn COD đã giao thành công — cước đơn khác khách trả thẳng bưu cục.");
                }
            }
        }

        // Orders without OrderFin count as 0 COD. Fee and net per order come from the helpers, so
        // the slip totals match the per-order detail rows written later.
        var totalCodAmount = orders.Sum(x => x.OrderFin?.CollectAmount ?? 0);
        var totalFeeAmount = orders.Sum(x => CalculateOrderFee(x));
        var netAmount = orders.Sum(x => CalculateOrderNetAmount(x));
        // The sign of netAmount decides the slip type, and FinalAmount stores only its magnitude.
        // For example, net -150000 gives Negative with FinalAmount 150000. A net of exactly 0 is
        // Positive.
        var finalAmount = Math.Abs(netAmount);
        var type = netAmount >= 0 ? CustomerReconciliationSlipType.Positive : CustomerReconciliationSlipType.Negative;

        // 5. Phiếu âm: Kiểm tra upload ảnh
        if (type == CustomerReconciliationSlipType.Negative)
        {
            // The limit of 3 images and the image check apply only to Negative slips. For Positive
            // slips, files are neither checked nor uploaded.
            if (model.Files != null && model.Files.Count > 3)
            {
                throw new Exception("Phiếu đối soát âm chỉ được upload tối đa 3 ảnh chứng từ");
            }

            // Kiểm tra tất cả files phải là ảnh nếu có upload
            if (model.Files != null && model.Files.Count > 0)
            {
                foreach (var file in model.Files)
                {
                    // All files are checked before the slip is inserted, so an invalid image
                    // leaves no record behind.
                    var isValidImage = await _unifiedMediaService.ValidateImageAsync(file);
                    if (!isValidImage)
                    {
                        throw new Exception($"File \"{file.FileName}\" không phải là ảnh hợp lệ");
                    }
                }
            }
        }

        // 6. Tạo mã phiếu tự sinh (CR-YYMMDD-XXXX) - giống Transfer
        var code = $"CR-{DateTime.Now:yyMMdd}-{Guid.NewGuid().ToString().Substring(0, 4).ToUpper()}";

        // 7. Tạo phiếu
        var slip = new CustomerReconciliationSlip
        {
            Code = code,
            CustomerId = model.CustomerId,
            Type = type,
            Status = CustomerReconciliationSlipStatus.PendingSlip,
            TotalCodAmount = totalCodAmount,
            TotalFeeAmount = totalFeeAmount,
            FinalAmount = finalAmount,
            ReturnFeeDebtOffsetAmount = franchisePlan.TotalOffset,
            InternalNote = model.InternalNote,
            OrderCount = orders.Count,
            CreatedBy = currentUser.UserId,
            CreatedByUserName = currentUser.UserName,
            CreatedTime = DateTimeOffset.Now,

            // Copy thông tin ngân hàng từ model
            BankAccountNumber = type == CustomerReconciliationSlipType.Positive ? model.BankAccountNumber : null,
            BankAccountHolderName = type == CustomerReconciliationSlipType.Positive ? model.BankAccountHolderName : null,
            BankCode = type == CustomerReconciliationSlipType.Positive ? model.BankCode : null,
            BankName = type == CustomerReconciliationSlipType.Positive ? model.BankName : null,
            BankBranchName = type == CustomerReconciliationSlipType.Positive ? model.BankBranchName : null,
            BankBranchAddress = type == CustomerReconciliationSlipType.Positive ? model.BankBranchAddress : null,
        };

        // The slip must be inserted first so slip.Id exists for the reservation, the media rows
        // and the detail rows.
        await _slipRepository.InsertAsync(slip);

        // 6b. Trừ bù vào công nợ phí hoàn trả & gắn dòng phí vào phiếu
        if (_franchiseDebts != null && franchisePlan.TotalOffset > 0)
        {
            // When the reservation fails, the just-inserted slip is deleted and the original
            // exception is rethrown.
            try
            {
                await _franchiseDebts.ReserveForSlipAsync(slip.Id, franchisePlan);
            }
            catch (Exception)
            {
                // Không trừ bù được → xóa phiếu vừa tạo
                await _slipRepository.DeleteAsync(slip);
                // "throw;" keeps the original stack trace.
                throw;
            }
        }

        // 7. Upload ảnh nếu là phiếu âm
        if (type == CustomerReconciliationSlipType.Negative && model.Files != null && model.Files.Count > 0)
        {
            var systemPaths = new List<string>();
            Guid? firstMediaId = null;

            for (int i = 0; i < model.Files.Count; i++)
            {
                var file = model.Files[i];

                // Upload image qua UnifiedMediaService
                var result = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.CustomerReconciliationSlip);
                // On an upload failure, the debt reservation is released before the slip is
                // deleted. Media rows inserted for earlier files in this loop are not removed
                // here.
                if (result.Result != Result.Successful)
                {
                    // Ảnh lỗi nên phiếu không tạo được: rút lại phần trừ bù công nợ rồi xóa phiếu
                    if (_franchiseDebts != null)
                    {
                        await _franchiseDebts.ReleaseSlipAsync(slip.Id);
                    }
                    // On an upload failure, the debt reservation is released before the slip is
                    // deleted. Media rows inserted for earlier files in this loop are not removed
                    // here.
                    await _slipRepository.DeleteAsync(slip);
                    throw new Exception($"Lỗi khi xử lý ảnh \"{file.FileName}\": {result.Message}");
                }

                // Tạo entity Media
                var media = new Lada.Framework.Data.Domains.Medias.Media
                {
                    Id = Guid.NewGuid(),
                    SystemPath = result.SystemPath,
                    AltText = $"Chứng từ chuyển khoản {i + 1} - {code}",
                    Caption = $"Ảnh chứng từ chuyển khoản {i + 1}/{model.Files.Count} cho phiếu đối soát {code}",
                    DisplayOrder = i + 1,
                    CreatedTime = DateTimeOffset.Now,
                    UpdatedTime = DateTimeOffset.Now,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };

                await _mediaRepository.InsertAsync(media);

                systemPaths.Add(result.SystemPath);

                // MediaId points to the first image. ProofImageUrl keeps every path, joined with
                // ";", in upload order.
                if (i == 0)
                {
                    firstMediaId = media.Id;
                }
            }

            // Update slip với media info
            slip.MediaId = firstMediaId;
            // MediaId points to the first image. ProofImageUrl keeps every path, joined with ";",
            // in upload order.
            slip.ProofImageUrl = string.Join(";", systemPaths);

            await _slipRepository.UpdateAsync(slip);
        }

        // 8. Tạo details và gán phiếu cho orders
        foreach (var order in orders)
        {
            // Each detail row snapshots the amounts and the receiver address, so later edits to
            // the order do not change the slip. When there is no Receiver address, the address
            // fields are empty strings.
            var detail = new CustomerReconciliationSlipDetail
            {
                CustomerReconciliationSlipId = slip.Id,
                OrderId = order.Id,
                OrderCode = order.Code,
                PartnerCode = order.PartnerCode,
                AppliedCodAmount = order.OrderFin?.CollectAmount ?? 0,
                AppliedFeeAmount = CalculateOrderFee(order),
                NetAmount = CalculateOrderNetAmount(order),
                ReturnFeeDebtOffsetAmount = franchisePlan.Orders.TryGetValue(order.Id, out var op) ? op.Offset : 0,
                ChargeWeight = order.OrderFin?.ChargeWeight ?? 0,
                ShippingFee = order.OrderFin?.Fee ?? 0,

                // Lưu thông tin địa chỉ giao hàng (copy snapshot - để giữ lại dù đơn thay đổi)
                DeliveryAddress = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Receiver)?.Address1 ?? "",
                ReceiverName = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Receiver)?.Name ?? "",
                ReceiverPhone = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Receiver)?.PhoneNumber1 ?? "",

                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                CreatedTime = DateTimeOffset.Now
            };

            await _slipDetailRepository.InsertAsync(detail);

            // Update OrderFin.TransferFeeCashierId nếu PayFeeType = TransferFee
            if (order.OrderFin?.PayFeeType == OrderFinEnum.PayFeeType.TransferFee)
            {
                // Only TransferFee orders are marked CashHandedOver, with the creating user
                // recorded as cashier. Other pay-fee types keep their OrderFin unchanged.
                order.OrderFin.TransferFeeCashierId = currentUser.UserId;
                order.OrderFin.TransferFeeCashierUsername = currentUser.UserName;
                order.OrderFin.TransferFeeStage = OrderFinEnum.OrderFeeStage.CashHandedOver;
                await _orderFinRepository.UpdateAsync(order.OrderFin);
            }
        }

        // 9. Tạo order tracks cho các đơn được thêm vào phiếu
        await CreateOrderTracksAsync(
            orders.Select(o => o.Id).ToList(),
            slip.Code,
            $"Đơn hàng được đưa vào phiếu đối soát {slip.Code}",
            TrackActionType.AddedToReconciliationSlip,
            currentUser);

        // 10. Tạo log cho phiếu
        await LogAction(
            slip.Id,
            currentUser,
            CustomerReconciliationActionType.Created,
            "Tạo mới phiếu đối soát",
            "",
            ""
        );

        // The tracks and the log are written last, so a failure earlier does not leave track or
        // log rows for a slip that no longer exists.
        return slip.Id;
    }
}

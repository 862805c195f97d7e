/*
 * Groups a customer's unpaid, sender-paid shipping fees into one bank-transfer bill with an image
 * of the payment slip, and moves that bill from Draft to either Approved or Cancelled. The
 * customer list and the list of billable orders come from stored procedures run through Dapper on
 * the shared IDbConnection, while bills, orders, media and wallets go through the repositories.
 * Create checks the chosen orders and stores a Draft bill with one link row per order, writing an
 * order track for each. Approve and Cancel accept only Draft bills: Approve credits the approver's
 * cash wallet inside a database transaction and then marks every linked order's transfer fee
 * BillPaid, while Cancel sets those orders back to Debt so they can be billed again. Every public
 * method reads the caller's roles, and Founder or TransferPaymentBill.Approve unlocks all
 * customers and bills, while other users are limited to their own bills or the customers they
 * manage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using static Lada.Framework.Data.Enums.OrderFinEnum;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Logging;
using Lada.Framework.DTO.Results.Media;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Extensions;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Service xử lý các thao tác liên quan đến hóa đơn thanh toán chuyển khoản (Transfer Payment Bill).
    /// </summary>
    public class TransferPaymentBillService : ITransferPaymentBillService
    {
        /// <summary>
        /// Bill headers: Create inserts them, Search and GetById read them, and Approve and Cancel
        /// change their status.
        /// </summary>
        private readonly IRepository<TransferPaymentBill> _transferPaymentBillRepository;
        /// <summary>
        /// Link rows between a bill and its orders. Create also reads them to keep an order off a
        /// second Draft bill.
        /// </summary>
        private readonly IRepository<TransferPaymentBillOrder> _transferPaymentBillOrderRepository;
        /// <summary>
        /// Create uses it to load the requested orders together with their OrderFin and OrderOps.
        /// </summary>
        private readonly IRepository<Order> _orderRepository;
        /// <summary>
        /// Approve and Cancel write each order's transfer fee stage and cashier through this
        /// repository.
        /// </summary>
        private readonly IRepository<OrderFin> _orderFinRepository;
        private readonly IRepository<Customer> _customerRepository;

        /// <summary>
        /// Create looks up the slip image here, and inserts a new row here when a file is uploaded.
        /// </summary>
        private readonly IRepository<Media> _mediaRepository;

        /// <summary>
        /// Writes an order history entry for every order touched by Create, Cancel or Approve.
        /// </summary>
        private readonly IOrderTrackService _orderTrackService;
        /// <summary>
        /// Stores an uploaded slip in Create and turns a stored SystemPath into a URL in GetById.
        /// </summary>
        private readonly IUnifiedMediaService _unifiedMediaService;
        /// <summary>
        /// Supplies the role names that every public method checks for Founder and
        /// TransferPaymentBill.Approve.
        /// </summary>
        private readonly IUserService _userService;
        private readonly ICustomerService _customerService;
        /// <summary>
        /// Dapper runs the customer search and the transferable-order stored procedures on this
        /// connection.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        private readonly ILogger<TransferPaymentBillService> _logger;

        // Wallet repositories
        private readonly IRepository<Wallet> _walletRepository;
        /// <summary>
        /// Approve writes one income transaction here for each approved bill.
        /// </summary>
        private readonly IRepository<Transaction> _transactionRepository;

        /// <summary>
        /// Only Approve uses it, to record when each order's transfer fee reached BillPaid.
        /// </summary>
        private readonly IOrderTimeTrackService _orderTimeTrackService;

        /// <summary>
        /// Dependencies are stored as given. The constructor makes no checks and no calls.
        /// </summary>
        public TransferPaymentBillService(
            IRepository<TransferPaymentBill> transferPaymentBillRepository,
            IRepository<TransferPaymentBillOrder> transferPaymentBillOrderRepository,
            IRepository<Order> orderRepository,
            IRepository<OrderFin> orderFinRepository,
            IRepository<Customer> customerRepository,
            IRepository<Media> mediaRepository,
            IOrderTrackService orderTrackService,
            IUnifiedMediaService unifiedMediaService,
            IUserService userService,
            ICustomerService customerService,
            IDbConnection dbConnection,
            ILogger<TransferPaymentBillService> logger,
            IRepository<Wallet> walletRepository,
            IRepository<Transaction> transactionRepository,
            IOrderTimeTrackService orderTimeTrackService)
        {
            _transferPaymentBillRepository = transferPaymentBillRepository;
            _transferPaymentBillOrderRepository = transferPaymentBillOrderRepository;
            _orderRepository = orderRepository;
            _orderFinRepository = orderFinRepository;
            _customerRepository = customerRepository;
            _mediaRepository = mediaRepository;
            _orderTrackService = orderTrackService;
            _unifiedMediaService = unifiedMediaService;
            _userService = userService;
            _customerService = customerService;
            _dbConnection = dbConnection;
            _logger = logger;
            _walletRepository = walletRepository;
            _transactionRepository = transactionRepository;
            _orderTimeTrackService = orderTimeTrackService;
        }

        /// <summary>
        /// Tìm kiếm khách hàng có đơn hàng cần tạo hóa đơn chuyển khoản
        /// </summary>
        public async Task<SmartTableResult<CustomerTransferPaymentSummaryItem>> SearchCustomersForTransferPayment(
            SmartTableParam param, CurrentUser currentUser)
        {
            // Defaults to page 1 with 15 rows when no pagination is sent. The value is written
            // back into param, so the caller sees it as well.
            param.Pagination ??= new Pagination { PageIndex = 1, PageSize = 15 };

            // Check if current user is Founder or has TransferPaymentBill.Approve role
            var userRoles = await _userService.GetRolesAsync(currentUser.UserId);
            // Role names are compared without regard to case.
            var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
            // Founder implies the approve permission, so hasApproveRole is the only flag used from
            // here on.
            var hasApproveRole = isFounder || userRoles.Any(r => r.Equals("TransferPaymentBill.Approve", StringComparison.OrdinalIgnoreCase));
            // Any failure in the stored procedure call or the mapping is caught and becomes an
            // empty page with zero totals. The role lookup above sits outside this try and can
            // still throw.
            try
            {
                // Add search condition
                string? keyword = null;
                if (param.Search?.PredicateObject != null)
                {
                    var predicateObject = param.Search.PredicateObject;
                    if (predicateObject.Keyword != null)
                    {
                        keyword = predicateObject.Keyword;
                        // Trimming turns a keyword of only spaces into an empty string, which is
                        // then sent as null below, so no text filter is applied.
                        keyword = keyword?.Trim();
                    }
                }

                int? saleId = null;
                // Without the approve permission the procedure gets the caller's own id as
                // @SaleId. With it, @SaleId is null. How each value narrows the rows is decided
                // inside the procedure.
                if (!hasApproveRole)
                {
                    saleId = currentUser.UserId;
                }

                var parameters = new DynamicParameters();
                // An empty or missing keyword is sent as SQL NULL rather than as an empty string.
                parameters.Add("@SearchTerm", string.IsNullOrEmpty(keyword) ? null : keyword);
                parameters.Add("@PageIndex", param.Pagination.PageIndex);
                parameters.Add("@PageSize", param.Pagination.PageSize);
                parameters.Add("@SaleId", saleId);

                // Parameter names must match the procedure's declaration. Result columns bind to
                // CustomerTransferPaymentSummaryResult by name.
                var result = await _dbConnection.QueryAsync<CustomerTransferPaymentSummaryResult>(
                    "SP_SearchCustomersForTransferPayment",
                    parameters,
                    commandType: CommandType.StoredProcedure);

                // Map từ SP result sang DTO
                var customers = result.ToList();
                // TotalPendingAmount is exposed as EstimatedNetAmount, and a missing manager
                // becomes ManagerId 0.
                var items = customers.Select(sp => new CustomerTransferPaymentSummaryItem
                {
                    CustomerId = sp.CustomerId,
                    CustomerName = sp.CustomerName,
                    CustomerPhone = sp.CustomerPhone,
                    CustomerEmail = sp.CustomerEmail,
                    CustomerAddress = sp.CustomerAddress,
                    PendingOrderCount = sp.PendingOrderCount,
                    EstimatedNetAmount = sp.TotalPendingAmount,
                    OldestOrderDate = sp.OldestOrderDate,
                    LatestOrderDate = sp.LatestOrderDate,
                    ManagerId = sp.ManagerId ?? 0,
                    ManagerName = sp.ManagerName,
                    CanCreateBill = sp.CanCreateBill
                }).ToList();

                // The total count is carried on each row of the procedure's result, so it is read
                // from the first row. An empty page gives 0.
                var totalRecord = customers.FirstOrDefault()?.TotalRecord ?? 0;

                return new SmartTableResult<CustomerTransferPaymentSummaryItem>
                {
                    Items = items,
                    TotalRecord = totalRecord
                };
            }
            catch (Exception)
            {
                // NumberOfPages is set explicitly only on this error path.
                return new SmartTableResult<CustomerTransferPaymentSummaryItem>
                {
                    Items = new List<CustomerTransferPaymentSummaryItem>(),
                    TotalRecord = 0,
                    NumberOfPages = 0
                };
            }
        }

        /// <summary>
        /// Lấy danh sách đơn hàng có thể thanh toán chuyển khoản của khách hàng
        /// </summary>
        public async Task<CustomerTransferableOrdersModel> GetTransferableOrdersByCustomer(int customerId, CurrentUser currentUser)
        {
            // Returned unchanged when the caller may not see this customer, so a refusal looks
            // like an empty default model rather than an error.
            var result = new CustomerTransferableOrdersModel();

            // Lấy thông tin khách hàng
            var customer = await _customerService.GetById(customerId);

            // Check if current user is Founder or has TransferPaymentBill.Approve role
            var userRoles = await _userService.GetRolesAsync(currentUser.UserId);
            var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
            var hasApproveRole = isFounder || userRoles.Any(r => r.Equals("TransferPaymentBill.Approve", StringComparison.OrdinalIgnoreCase));

            // Callers without the approve permission must be the customer's manager. If the
            // customer is not found, customer?.Manager?.Id is null and can never equal the user
            // id, so such callers get the empty model. Approvers go on and get blank customer
            // fields.
            if (!hasApproveRole && customer?.Manager?.Id != currentUser.UserId)
            {
                return result;
            }

            // Only the procedure call and the mapping are guarded here. The customer and role
            // lookups above can still throw to the caller.
            try
            {
                // Parameters cho stored procedure
                var parameters = new DynamicParameters();
                parameters.Add("@CustomerId", customerId);

                // The procedure decides which of the customer's orders are transferable. Its rows
                // bind to TransferableOrderResult by column name.
                var spResult = await _dbConnection.QueryAsync<TransferableOrderResult>(
                    "SP_GetTransferableOrdersByCustomer",
                    parameters,
                    commandType: CommandType.StoredProcedure);

                // During mapping, missing sender and receiver text becomes an empty string and a
                // missing creation time shows as the current time. Status and PhysicalStatus are
                // cast directly from the procedure's integer values onto the enums.
                var orders = spResult.ToList();

                // Map từ SP result sang DTO
                var orderItems = orders.Select(sp => new TransferPaymentBillOrderItem
                {
                    OrderId = sp.OrderId,
                    OrderCode = sp.OrderCode,
                    OrderCreatedTime = sp.OrderCreatedTime ?? DateTimeOffset.Now,
                    SenderName = sp.SenderName ?? "",
                    SenderAddress = sp.SenderAddress ?? "",
                    SenderPhone = sp.SenderPhone ?? "",
                    ReceiverName = sp.ReceiverName ?? "",
                    ReceiverAddress = sp.ReceiverAddress ?? "",
                    ReceiverPhone = sp.ReceiverPhone ?? "",
                    TransferFeeAmount = sp.TransferFeeAmount,
                    Status = (OrderStatus)sp.Status,
                    PhysicalStatus = (OrderPhysicalStatus)sp.PhysicalStatus,
                    ProductInfo = sp.ProductInfo ?? "",
                }).ToList();

                // Tạo summary object
                result = new CustomerTransferableOrdersModel
                {
                    Customer = new CustomerInfoModel
                    {
                        Id = customerId,
                        FullName = customer?.FullName ?? "",
                        PhoneNumber = customer?.PhoneNumber ?? "",
                        Email = customer?.Email ?? "",
                        Address = customer?.Address ?? "",
                        UserName = customer?.UserName ?? ""
                    },
                    Orders = orderItems
                };
            }
            catch (Exception)
            {
                // On a database error the customer block is still filled from the earlier lookup
                // and paired with an empty order list, so the screen shows the customer with
                // nothing to bill.
                var items = new List<TransferPaymentBillOrderItem>();
                // Trả về object rỗng nếu có lỗi
                result = new CustomerTransferableOrdersModel
                {
                    Customer = new CustomerInfoModel
                    {
                        Id = customerId,
                        FullName = customer?.FullName ?? "",
                        PhoneNumber = customer?.PhoneNumber ?? "",
                        Email = customer?.Email ?? "",
                        Address = customer?.Address ?? "",
                        UserName = customer?.UserName ?? ""
                    },
                    Orders = items
                };
            }

            // Every path ends here, so the method returns a model object rather than null.
            return result;
        }

        /// <summary>
        /// Tạo hóa đơn mới
        /// </summary>
        public async Task<TransferPaymentBillResult> Create(CreateTransferPaymentBillModel model, CurrentUser currentUser)
        {
            // Validate model (Guard Clause)
            model.ValidateAndThrow();

            // Validate customer exists
            var customer = await _customerService.GetById(model.CustomerId);
            // An unknown customer returns Fail before any media or order work starts.
            if (customer is null)
            {
                return new TransferPaymentBillResult
                {
                    Result = Result.Fail,
                    Message = "Khách hàng không tồn tại."
                };
            }

            // The screen sends the bill's image as the uploaded file: it is saved as the bill's media.
            if (!model.MediaId.HasValue && model.Files?.Count > 0)
            {
                // An upload is handled only when no MediaId was sent, so a sent MediaId takes
                // precedence over any files. Only the first file is processed.
                var upload = await _unifiedMediaService.ProcessImageAsync(model.Files[0], ImageType.PaymentSlip);
                if (upload.Result != Result.Success)
                {
                    // The media service's own message is passed through. Nothing has been stored
                    // at this point.
                    return new TransferPaymentBillResult { Result = Result.Fail, Message = $"Lỗi khi xử lý ảnh: {upload.Message}" };
                }
                // The Guid is generated here, so the id is known before the insert. The uploader
                // is recorded in both the created and the updated fields.
                var uploaded = new Media
                {
                    Id = Guid.NewGuid(),
                    SystemPath = upload.SystemPath,
                    AltText = "Ảnh hóa đơn chuyển khoản",
                    Caption = "Ảnh hóa đơn chuyển khoản",
                    CreatedTime = DateTimeOffset.Now,
                    UpdatedTime = DateTimeOffset.Now,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };
                // The image row is inserted at this point, before the orders are checked below.
                await _mediaRepository.InsertAsync(uploaded);
                // Writing the id back into the model lets the MediaId checks below treat an
                // uploaded image and a preselected one the same way.
                model.MediaId = uploaded.Id;
            }

            // Validate media
            if (!model.MediaId.HasValue)
            {
                // Reached when neither a MediaId nor a file was sent.
                return new TransferPaymentBillResult
                {
                    Result = Result.Fail,
                    Message = "Vui lòng chọn ảnh hóa đơn."
                };
            }

            // Both paths look up the media row by id, so a row just inserted above must be found
            // here.
            var media = await _mediaRepository.FirstOrDefaultAsync(m =>
                m.Id == model.MediaId.Value);

            if (media is null)
            {
                return new TransferPaymentBillResult
                {
                    Result = Result.Fail,
                    Message = "Không tìm thấy thông tin file đã tải lên."
                };
            }

            // A soft-deleted image is refused even though its row still exists.
            if (media.IsDeleted)
            {
                return new TransferPaymentBillResult
                {
                    Result = Result.Fail,
                    Message = "File hóa đơn này đã bị xóa."
                };
            }


            // Validate orders: must belong to customer, have TransferFee > 0, Pay = No
            var query = _orderRepository.Query()
                .Include(u => u.OrderFin)
                .Include(u => u.OrderOps)
                .Where(o => model.OrderIds.Contains(o.Id))
                .ToList();

            // The fee owed as debt (TransferFeeStage) is this schema's payment state, an open bill's
            // rows hold the billing state, and the status list leaves out delivered and cancelled
            // orders.
            var billedOrderIds = _transferPaymentBillOrderRepository.Query()
                .Where(bo => model.OrderIds.Contains(bo.OrderId) && bo.TransferPaymentBill.Status == TransferPaymentBillStatus.Draft)
                .Select(bo => bo.OrderId)
                .ToList();

            // The filter runs in memory on the loaded orders. An order must belong to this
            // customer, not be deleted, have a matching operational status (a missing OrderOps
            // fails this test), have a positive transfer or total fee, be paid by the sender, be
            // at stage Debt, and not already sit on a Draft bill. For example, an order left at
            // BillPaid by an earlier approval drops out here.
            var orders = query.Where(x =>
                                x.CustomerId == model.CustomerId
                                && !x.IsDeleted
                                && x.OrderOps?.Status is OrderStatus.ReadyToPick or OrderStatus.PickingFail or OrderStatus.PickingRefund
                                    or OrderStatus.Storing or OrderStatus.Transporting or OrderStatus.Delivering or OrderStatus.DeliveryFail or OrderStatus.Quarantined or OrderStatus.Returning
                                    or OrderStatus.BillDestroyed or OrderStatus.Refund or OrderStatus.Archived
                                && (x.OrderFin.TransferFee > 0 || x.OrderFin.TotalFee > 0)
                                && x.OrderFin.PayFeeType == PayFeeType.Sender
                                && x.OrderFin.TransferFeeStage == OrderFeeStage.Debt
                                && !billedOrderIds.Contains(x.Id))
                .ToList();




            // Check if all requested orders are valid
            var invalidOrders = model.OrderIds.Except(orders.Select(o => o.Id)).ToList();
            // Every requested id must pass the filter, and a single bad id rejects the whole
            // request, reporting how many ids failed. Except compares distinct ids, so a repeated
            // valid id is not counted as a failure.
            if (invalidOrders.Any())
            {
                // Apart from a slip image uploaded above, nothing has been written when this Fail
                // is returned.
                return new TransferPaymentBillResult
                {
                    Result = Result.Fail,
                    Message = $"Có {invalidOrders.Count} đơn hàng không hợp lệ. Vui lòng kiểm tra lại điều kiện: Thuộc khách hàng, Pay Fee = No, và Số tiền cước > 0."
                };
            }



            // Generate Code
            var billCode = await GenerateTransferPaymentBillCode();

            // Calculate total amount
            var totalAmount = model.TotalAmount;

            // Create entity
            var transferPaymentBill = new TransferPaymentBill
            {
                Code = billCode,
                CustomerId = model.CustomerId,
                TotalAmount = totalAmount,
                OrderCount = model.OrderIds.Count,
                Status = TransferPaymentBillStatus.Draft,
                Priority = CalculatePriority(orders.Min(o => o.CreatedTime ?? DateTimeOffset.Now)),
                Note = model.Note,
                TransferInfo = model.TransferInfo,

                CreatedTime = DateTimeOffset.Now,
                UpdatedTime = DateTimeOffset.Now,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName
            };

            // Set media
            transferPaymentBill.MediaId = media.Id;

            // TotalAmount is the amount sent by the caller and is not summed from the orders'
            // fees. Priority uses the earliest CreatedTime among the accepted orders, and a
            // missing time counts as now. Min throws on an empty list, so this path needs at least
            // one order id to have passed. The bill is inserted first because every link row below
            // reads transferPaymentBill.Id.
            await _transferPaymentBillRepository.InsertAsync(transferPaymentBill);

            // Create bill-order relationships
            foreach (var order in orders)
            {
                // Each link row keeps the order's code and its TransferFee as they stood at
                // creation, or 0 when OrderFin is absent. GetById shows this stored figure, not
                // the order's current fee.
                var billOrder = new TransferPaymentBillOrder
                {
                    TransferPaymentBillId = transferPaymentBill.Id,
                    OrderId = order.Id,
                    OrderCode = order.Code,
                    TransferFeeAmount = order.OrderFin?.TransferFee ?? 0,

                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName
                };

                // Link rows are inserted one at a time in the loop. Together with the Draft
                // status, they are what the billedOrderIds check in a later Create reads.
                await _transferPaymentBillOrderRepository.InsertAsync(billOrder);


                // Update order BillState
                await _orderRepository.UpdateAsync(order);

                // Create OrderTrack
                await _orderTrackService.CreateAsync(new OrderTrackModel
                {
                    OrderId = order.Id,
                    OrderCode = order.Code,
                    Name = $"Tạo hóa đơn thanh toán chuyển khoản: {model.Note}",
                    OrderTrackType = OrderTrackType.Order,
                    TrackActionType = TrackActionType.AddBillPaymentTransfer,
                    ActionSource = ActionSource.Admin,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    CreatedTime = DateTimeOffset.Now,
                    PhoneContact = ""
                });
            }

            // Id is the key assigned on insert, and Code is the code generated above.
            return new TransferPaymentBillResult
            {
                Result = Result.Success,
                Message = "Tạo hóa đơn thanh toán chuyển khoản thành công",
                Id = transferPaymentBill.Id,
                Code = billCode
            };
        }

        /// <summary>
        /// Tính toán độ ưu tiên dựa trên thời gian chờ
        /// </summary>
        public TransferPaymentBillPriority CalculatePriority(DateTimeOffset oldestOrderDate)
        {
            // TotalDays is fractional, so 9.9 days still counts as Medium. An oldest date in the
            // future gives a negative value and falls through to Low.
            var daysPending = (DateTimeOffset.Now - oldestOrderDate).TotalDays;

            // For example, an oldest order placed 12 days ago gives High, 7 days gives Medium, and
            // 3 days gives Low.
            if (daysPending >= 10) return TransferPaymentBillPriority.High;
            if (daysPending >= 5) return TransferPaymentBillPriority.Medium;

            // Anything under 5 days, including a negative span, lands here.
            return TransferPaymentBillPriority.Low;
        }

        /// <summary>
        /// Tạo mã hóa đơn theo định dạng TPB+yyMMdd+ XXX (ví dụ: TPB250731001)
        /// </summary>
        private async Task<string> GenerateTransferPaymentBillCode()
        {
            // The local clock decides the day in the prefix, so numbering starts again at 1
            // whenever the local date changes.
            var today = DateTimeOffset.Now;
            var prefix = $"TPB{today:yyMMdd}";
            var attempt = 0;

            // Up to five attempts. Each one reads the highest code with today's prefix, adds one,
            // and checks that the result is free.
            while (attempt < 5)
            {
                // Tìm số thứ tự lớn nhất trong ngày
                var lastBill = await _transferPaymentBillRepository.QueryAll()
                    .Where(r => r.Code.StartsWith(prefix))
                    .OrderByDescending(r => r.Code)
                    .Select(r => r.Code)
                    .FirstOrDefaultAsync();

                // The starting value used when no bill exists yet for today, or when the last code
                // cannot be parsed.
                int sequence = 1;
                // A last code shorter than the prefix plus three characters, or with a tail that
                // is not an integer, leaves the sequence at 1. For example, a last code ending in
                // 041 gives sequence 42.
                if (!string.IsNullOrEmpty(lastBill) && lastBill.Length >= prefix.Length + 3)
                {
                    var sequencePart = lastBill.Substring(prefix.Length);
                    if (int.TryParse(sequencePart, out int lastSequence))
                    {
                        sequence = lastSequence + 1;
                    }
                }

                // D3 pads to at least three digits, so 7 becomes 007 and 42 becomes 042.
                var newCode = $"{prefix}{sequence:D3}";

                // Kiểm tra xem mã đã tồn tại chưa (phòng trường hợp race condition)
                var exists = await _transferPaymentBillRepository.Query()
                    .AnyAsync(r => r.Code == newCode);

                // Returning here does not reserve the code. It is written only when Create inserts
                // the bill.
                if (!exists)
                {
                    return newCode;
                }

                // Nếu bị trùng, đợi rồi thử lại
                await Task.Delay(50 * (attempt + 1));
                // The delay before the next attempt grows with each try: 50, 100, 150, 200, then
                // 250 ms, or 750 ms across all five.
                attempt++;
            }

            // Fallback: Tạo mã unique với timestamp
            var timestamp = DateTimeOffset.Now.ToString("HHmmssfff");
            // In the fallback, the three-digit sequence is replaced by a nine-digit time of day
            // (hours, minutes, seconds, milliseconds). These codes are longer than normal ones and
            // are not checked for existence.
            return $"{prefix}{timestamp}";
        }
        /// <summary>
        /// Tìm kiếm hóa đơn thanh toán chuyển khoản
        /// </summary>
        public async Task<SmartTableResult<TransferPaymentBillItem>> Search(SmartTableParam param, CurrentUser currentUser)
        {
            // Check if current user is Founder or has TransferPaymentBill.Approve role
            var userRoles = await _userService.GetRolesAsync(currentUser.UserId);
            var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
            // hasApproveRole already includes Founder, so the isFounder test in the filter below
            // adds nothing new.
            var hasApproveRole = isFounder || userRoles.Any(r => r.Equals("TransferPaymentBill.Approve", StringComparison.OrdinalIgnoreCase));

            // Build base query
            IQueryable<TransferPaymentBill> query = _transferPaymentBillRepository.Query()
                .Include(x => x.Customer);

            // Filter by creator or customer manager if user doesn't have TransferPaymentBill.Approve role
            if (!isFounder && !hasApproveRole)
            {
                // Users without the approve permission see bills they created plus bills of
                // customers they manage.
                query = query.Where(x =>
                    x.CreatedBy == currentUser.UserId ||
                    x.Customer.ManagerId == currentUser.UserId);
            }

            // Apply search filters
            if (param.Search?.PredicateObject != null)
            {
                var searchObject = param.Search.PredicateObject;

                // Search by keyword (code, customer name, etc.)
                if (searchObject?.Keyword != null)
                {
                    // The keyword is trimmed and lowercased. The code and the customer name are
                    // compared in lowercase, while the phone number is matched against the same
                    // lowercased text, which only matters for input that is not digits.
                    var keyword = ((string)searchObject.Keyword).Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x =>
                            x.Code.ToLower().Contains(keyword) ||
                            x.Customer.FullName.ToLower().Contains(keyword) ||
                            x.Customer.PhoneNumber.Contains(keyword));
                    }
                }

                // Filter by status
                if (searchObject?.Status != null)
                {
                    // The status arrives as a number and is cast to the enum. A value no bill
                    // holds simply returns no rows.
                    var status = (TransferPaymentBillStatus)searchObject.Status;
                    query = query.Where(x => x.Status == status);
                }

                // Filter by priority
                if (searchObject?.Priority != null)
                {
                    // Priority is cast the same way as Status. It is the value stored at creation,
                    // not a figure recomputed at search time.
                    var priority = (TransferPaymentBillPriority)searchObject.Priority;
                    query = query.Where(x => x.Priority == priority);
                }

                // Filter by customer
                if (searchObject?.CustomerId != null)
                {
                    // Copying into a local int gives the query a plain value to compare against.
                    int customerId = searchObject.CustomerId;
                    query = query.Where(x => x.CustomerId == customerId);
                }

                // Filter by created date range
                if (searchObject?.CreatedStart is not null
                    && searchObject?.CreatedEnd is not null)
                {
                    // Both ends are required, and either one on its own applies no date filter.
                    // The start is cut back to midnight and the end is moved to the last tick of
                    // its day, so a range whose start and end fall on the same day covers that
                    // whole day.
                    var startParam = (DateTimeOffset)((DateTimeOffset)searchObject.CreatedStart).Date;
                    var endParam = (DateTimeOffset)((DateTimeOffset)searchObject.CreatedEnd).Date.AddDays(1).AddTicks(-1);

                    query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }

                // Filter by amount range
                if (searchObject?.AmountFrom != null)
                {
                    // Each amount bound is inclusive and applies on its own, so sending only
                    // AmountFrom gives an open-ended range.
                    decimal amountFrom = searchObject.AmountFrom;
                    query = query.Where(x => x.TotalAmount >= amountFrom);
                }

                if (searchObject?.AmountTo != null)
                {
                    decimal amountTo = searchObject.AmountTo;
                    query = query.Where(x => x.TotalAmount <= amountTo);
                }
            }

            // Apply sorting - default by CreatedTime desc
            param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };

            // Execute query with pagination
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

            // Set permissions for each item
            if (result.Items.Any())
            {
                // Sorting is always newest first, because param.Sort is overwritten above whatever
                // the caller sent. Edit and cancel are offered only to the creator of a Draft
                // bill, and approve to any approver on a Draft bill. Cancel itself also lets
                // approvers cancel other users' bills.
                foreach (var item in result.Items)
                {
                    // Set permission flags based on status and ownership
                    item.CanEdit = item.Status == TransferPaymentBillStatus.Draft &&
                                   item.CreatedBy == currentUser.UserId;
                    item.CanCancel = item.Status == TransferPaymentBillStatus.Draft &&
                                     item.CreatedBy == currentUser.UserId;
                    item.CanApprove = item.Status == TransferPaymentBillStatus.Draft &&
                                      hasApproveRole;
                }
            }

            // Items keep the page and count built by ToSmartTableResultAsync. Only their
            // permission flags were changed.
            return result;
        }

        /// <summary>
        /// Lấy chi tiết hóa đơn theo ID
        /// </summary>
        public async Task<TransferPaymentBillDetailModel> GetById(int id, CurrentUser currentUser)
        {
            // Check if current user is Founder
            var userRoles = await _userService.GetRolesAsync(currentUser.UserId);
            // The role list is reused further down to work out the approve flag.
            var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));

            // Build query with all related data
            var bill = await _transferPaymentBillRepository.Query()
                .Include(x => x.Customer)
                .Include(x => x.Orders)
                    .ThenInclude(bo => bo.Order)
                    .ThenInclude(o => o.Addresses)
                .Include(x => x.Orders)
                    .ThenInclude(bo => bo.Order)
                    .ThenInclude(o => o.OrderOps)
                .Include(x => x.Media)
                .FirstOrDefaultAsync(x => x.Id == id);

            // Each order row takes the first Sender and the first Receiver address of its order,
            // the fee stored on the link row, and Unspecified statuses when OrderOps is missing.
            // The slip URL is resolved only when the media has a SystemPath.
            if (bill == null)
            {
                // A missing id returns null rather than a result object, so callers must check for
                // null.
                return null;
            }



            // Map to DetailModel
            var detailModel = new TransferPaymentBillDetailModel
            {
                Id = bill.Id,
                Code = bill.Code,
                CustomerId = bill.CustomerId,
                CustomerName = bill.Customer?.FullName ?? "",
                CustomerPhone = bill.Customer?.PhoneNumber ?? "",
                CustomerEmail = bill.Customer?.Email ?? "",
                CustomerAddress = bill.Customer?.Address ?? "",
                TotalAmount = bill.TotalAmount,
                OrderCount = bill.OrderCount,
                Status = bill.Status,
                Priority = bill.Priority,
                Note = bill.Note,
                TransferInfo = bill.TransferInfo,
                CreatedBy = bill.CreatedBy,
                CreatedByUserName = bill.CreatedByUserName,
                CreatedTime = bill.CreatedTime ?? DateTimeOffset.Now,
                UpdatedBy = bill.UpdatedBy,
                UpdatedByUserName = bill.UpdatedByUserName,
                UpdatedTime = bill.UpdatedTime ?? DateTimeOffset.Now,
                ApprovedBy = bill.ApprovedBy,
                ApprovedByUsername = bill.ApprovedByUsername,
                ApprovedDate = bill.ApprovedDate,
                TransactionId = bill.TransactionId,

                // Orders
                Orders = bill.Orders.Select(o => new TransferPaymentBillOrderItem
                {
                    OrderId = o.OrderId,
                    OrderCode = o.OrderCode,
                    OrderCreatedTime = o.Order?.CreatedTime ?? DateTimeOffset.Now,
                    SenderName = o.Order?.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Sender)?.Name ?? "",
                    SenderAddress = o.Order?.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Sender)?.Address1 ?? "",
                    ReceiverName = o.Order?.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Receiver)?.Name ?? "",
                    ReceiverAddress = o.Order?.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Receiver)?.Address1 ?? "",
                    TransferFeeAmount = o.TransferFeeAmount,
                    Status = o.Order?.OrderOps?.Status ?? OrderStatus.Unspecified,
                    PhysicalStatus = o.Order?.OrderOps?.PhysicalStatus ?? OrderPhysicalStatus.Unspecified,
                }).ToList(),

                // Media
                MediaId = bill.MediaId,
                MediaUrl = bill.Media != null && !string.IsNullOrEmpty(bill.Media.SystemPath)
                    ? await _unifiedMediaService.GetUrlBySystemPathAsync(bill.Media.SystemPath)
                    : "",

            };


            // Set permission flags
            detailModel.CanEdit = false;
            detailModel.CanCancel = false;
            detailModel.CanApprove = false;
            var hasApproveRole = isFounder || userRoles.Any(r => r.Equals("TransferPaymentBill.Approve", StringComparison.OrdinalIgnoreCase));
            // Every flag stays false for Approved and Cancelled bills. For Draft bills the rules
            // match Search: edit and cancel go to the creator, and approve goes to approvers.
            if (bill.Status == TransferPaymentBillStatus.Draft)
            {
                detailModel.CanEdit = bill.CreatedBy == currentUser.UserId;
                detailModel.CanCancel = bill.CreatedBy == currentUser.UserId;
                detailModel.CanApprove = hasApproveRole;
            }


            // CreatedTime and UpdatedTime show the current time when the stored values are null.
            return detailModel;
        }

        /// <summary>
        /// Hủy hóa đơn thanh toán chuyển khoản với model chi tiết
        /// </summary>
        public async Task<TransferPaymentBillResult> Cancel(CancelTransferPaymentBillModel model)
        {
            // Every failure in this block, repository errors included, is logged and returned as a
            // generic Fail.
            try
            {
                // Validate model
                var validationErrors = model.Validate();
                // All validation messages are joined into one message with "; " between them.
                if (validationErrors.Any())
                {
                    return new TransferPaymentBillResult
                    {
                        Result = Result.Fail,
                        Message = string.Join("; ", validationErrors)
                    };
                }

                // Check if current user is Founder
                var userRoles = await _userService.GetRolesAsync(model.CancelledBy);
                // The roles checked belong to model.CancelledBy, so whoever builds the model
                // decides whose rights apply.
                var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
                var canApprove = isFounder || userRoles.Any(r => r.Equals("TransferPaymentBill.Approve", StringComparison.OrdinalIgnoreCase));

                // Find bill with orders for track creation
                var bill = await _transferPaymentBillRepository.Query()
                    .Include(x => x.Orders)
                    .ThenInclude(bo => bo.Order)
                    .ThenInclude(sp => sp.OrderFin)
                    .FirstOrDefaultAsync(x => x.Id == model.TransferPaymentBillId);

                // Orders and their OrderFin are loaded with the bill because the fee resets below
                // change these tracked objects.
                if (bill == null)
                {
                    return new TransferPaymentBillResult
                    {
                        Result = Result.Fail,
                        Message = "Không tìm thấy hóa đơn"
                    };
                }

                // Check permissions
                if (bill.CreatedBy != model.CancelledBy && !isFounder && !canApprove)
                {
                    // The creator, a Founder or an approver may cancel. Anyone else is refused
                    // before the status is even checked.
                    return new TransferPaymentBillResult
                    {
                        Result = Result.Fail,
                        Message = "Bạn không có quyền hủy hóa đơn này"
                    };
                }

                // Validate status - only draft bills can be cancelled
                if (bill.Status != TransferPaymentBillStatus.Draft)
                {
                    // Approved and already-cancelled bills are refused, so cancelling the same
                    // bill twice returns Fail.
                    return new TransferPaymentBillResult
                    {
                        Result = Result.Fail,
                        Message = "Chỉ có thể hủy hóa đơn ở trạng thái Nháp"
                    };
                }

                // Update bill status and details
                bill.Status = TransferPaymentBillStatus.Cancelled;
                // The update time comes from the model as given, not from the server clock.
                bill.UpdatedBy = model.CancelledBy;
                bill.UpdatedByUserName = model.CancelledByUsername;
                bill.UpdatedTime = model.CancelledTime;

                // Append cancel reason to note
                bill.Note = string.IsNullOrEmpty(bill.Note)
                    ? $"Hủy: {model.CancelReason}"
                    : $"{bill.Note}\nHủy: {model.CancelReason}";

                // Append additional note if provided
                if (!string.IsNullOrEmpty(model.Note))
                {
                    // For example, an existing note A, reason R and extra note N give three lines:
                    // A, then the cancel line with R, then the note line with N.
                    bill.Note += $"\nGhi chú: {model.Note}";
                }

                // The bill is saved before the orders. If an order update fails afterwards, the
                // exception goes to the catch below.
                await _transferPaymentBillRepository.UpdateAsync(bill);

                // Reset transfer fee stage and cashier for all orders
                foreach (var billOrder in bill.Orders)
                {
                    // Resetting the stage to Debt and clearing the cashier is what lets Create
                    // accept these orders again. Create requires Debt, and its open-bill check
                    // looks only at Draft bills, which this bill no longer is.
                    if (billOrder.Order?.OrderFin != null)
                    {
                        billOrder.Order.OrderFin.TransferFeeCashierId = 0;
                        billOrder.Order.OrderFin.TransferFeeCashierUsername = "";
                        billOrder.Order.OrderFin.TransferFeeStage = OrderFeeStage.Debt;
                        await _orderFinRepository.UpdateAsync(billOrder.Order.OrderFin);
                    }
                }

                // Tracks are written in a second loop after all the fee resets, one per link row,
                // even for rows whose order or OrderFin was not loaded.
                foreach (var billOrder in bill.Orders)
                {
                    // Create order track
                    await _orderTrackService.CreateAsync(new OrderTrackModel
                    {
                        OrderId = billOrder.OrderId,
                        OrderCode = billOrder.OrderCode,
                        Name = $"Hủy hóa đơn thanh toán: {model.CancelReason}",
                        TrackActionType = TrackActionType.BillPaymentTransferFail,
                        ActionSource = ActionSource.Admin,
                        OrderTrackType = OrderTrackType.Order,
                        CreatedBy = model.CancelledBy,
                        CreatedByUserName = model.CancelledByUsername,
                        PhoneContact = ""
                    });
                }

                // Id and Code identify the cancelled bill, which stays stored with status
                // Cancelled.
                return new TransferPaymentBillResult
                {
                    Result = Result.Success,
                    Message = "Hủy hóa đơn thành công",
                    Id = bill.Id,
                    Code = bill.Code
                };
            }
            catch (Exception ex)
            {
                // The exception is logged with its message, but the caller gets only a generic
                // text.
                _logger.LogError(ex, "Lỗi khi hủy hóa đơn thanh toán chuyển khoản: {Message}", ex.Message);
                return new TransferPaymentBillResult
                {
                    Result = Result.Fail,
                    Message = "Có lỗi xảy ra khi hủy hóa đơn"
                };
            }
        }

        /// <summary>
        /// Hủy hóa đơn thanh toán chuyển khoản (phiên bản cũ giữ lại để tương thích)
        /// </summary>
        /// <param name="id">ID hóa đơn</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        /// <returns>Kết quả hủy hóa đơn</returns>
        [Obsolete("Sử dụng Cancel(CancelTransferPaymentBillModel model) thay thế")]
        public async Task<TransferPaymentBillResult> Cancel(int id, CurrentUser currentUser)
        {
            // Convert to new model format
            var model = new CancelTransferPaymentBillModel
            {
                TransferPaymentBillId = id,
                CancelReason = "Hủy hóa đơn từ hệ thống", // Default reason
                Note = "",
                CancelledBy = currentUser.UserId,
                CancelledByUsername = currentUser.UserName,
                CancelledTime = DateTimeOffset.UtcNow,
                CreateOrderTrack = true,
                SendNotification = false
            };

            // Delegates to the model-based Cancel with a fixed reason, an empty note and the
            // current UTC time, so the same permission and Draft rules apply.
            return await Cancel(model);
        }

        /// <summary>
        /// Approval needs the approve permission and a Draft bill. It credits the bill's total to
        /// the approver's cash wallet and then marks every linked order's transfer fee as BillPaid.
        /// </summary>
        public async Task<TransferPaymentBillResult> Approve(ApproveTransferPaymentBillModel model, CurrentUser currentUser)
        {
            try
            {
                // Orders and their OrderFin are loaded with the bill because the fee updates after
                // the wallet step change these objects.
                var bill = await _transferPaymentBillRepository.Query()
                    .Include(x => x.Orders)
                    .ThenInclude(bo => bo.Order)
                    .ThenInclude(sp => sp.OrderFin)
                    .FirstOrDefaultAsync(x => x.Id == model.TransferPaymentBillId);
                if (bill == null)
                {
                    return new TransferPaymentBillResult { Result = Result.Fail, Message = "Không tìm thấy hóa đơn" };
                }
                // The bill is fetched before the role check, so a missing bill returns its own
                // message even to users without permission.
                var userRoles = await _userService.GetRolesAsync(currentUser.UserId);
                var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
                var hasApproveRole = isFounder || userRoles.Any(r => r.Equals("TransferPaymentBill.Approve", StringComparison.OrdinalIgnoreCase));
                if (!hasApproveRole)
                {
                    return new TransferPaymentBillResult { Result = Result.Fail, Message = "Bạn không có quyền duyệt hóa đơn này" };
                }
                if (bill.Status != TransferPaymentBillStatus.Draft)
                {
                    return new TransferPaymentBillResult { Result = Result.Fail, Message = "Chỉ có thể duyệt hóa đơn ở trạng thái Nháp" };
                }
                // These assignments change only the loaded entity. They are saved by the
                // UpdateAsync inside the database transaction below.
                bill.Status = TransferPaymentBillStatus.Approved;
                bill.ApprovedBy = currentUser.UserId;
                bill.ApprovedByUsername = currentUser.UserName;
                bill.ApprovedDate = DateTimeOffset.Now;
                bill.UpdatedBy = currentUser.UserId;
                bill.UpdatedByUserName = currentUser.UserName;
                bill.UpdatedTime = DateTimeOffset.Now;

                // Tạo giao dịch ví với các transaction atomic
                using (var dbtransaction = _walletRepository.BeginTransaction())
                {
                    try
                    {
                        // Tìm ví của người dùng hiện tại
                        var wallet = await _walletRepository.Query()
                            .FirstOrDefaultAsync(w => w.UserId == currentUser.UserId && w.WalletType == WalletType.Cash);

                        if (wallet == null)
                        {
                            // Tạo ví nếu chưa có
                            wallet = new Wallet
                            {
                                UserId = currentUser.UserId,
                                Balance = 0,
                                WalletType = WalletType.Cash,
                                WalletStatus = WalletStatus.Active
                            };

                            wallet = wallet.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                            await _walletRepository.InsertAsync(wallet);
                        }

                        // Tạo giao dịch ví
                        var transaction = new Transaction
                        {
                            Description = $"Nhận cước chuyển khoản từ hóa đơn {bill.Code}",
                            WalletId = wallet.Id,
                            Amount = bill.TotalAmount,
                            CashAmount = 0, // Đây là chuyển khoản
                            TransferAmount = bill.TotalAmount,
                            Note = bill.Note,
                            FromUserId = bill.CustomerId,
                            TransactionType = TransactionType.ReceiveTransferFee,
                            TransactionDate = DateTimeOffset.Now,
                            TransactionDirection = TransactionDirection.Income
                        };

                        transaction = transaction.UpdateCommonGuid(currentUser.UserId, currentUser.UserName);

                        // Cập nhật số dư ví và giao dịch (chung)
                        wallet.Balance += bill.TotalAmount;
                        // For example, a wallet at 500,000 receiving a bill total of 200,000 ends
                        // at 700,000, and that figure is stored as BalanceAfterTransaction. The
                        // whole amount is recorded as TransferAmount, with CashAmount 0.
                        transaction.BalanceAfterTransaction = wallet.Balance;

                        // The transaction row is inserted before the wallet update, and its Id is
                        // then stored on the bill, so an approved bill points to the income it
                        // produced.
                        await _transactionRepository.InsertAsync(transaction);
                        await _walletRepository.UpdateAsync(wallet);

                        // Cập nhật hóa đơn với transaction ID
                        bill.TransactionId = transaction.Id;
                        await _transferPaymentBillRepository.UpdateAsync(bill);


                        await dbtransaction.CommitAsync();
                    }
                    catch (Exception ex)
                    {
                        await dbtransaction.RollbackAsync();
                        return new TransferPaymentBillResult
                        {
                            Result = Result.Fail,
                            Message = "Lỗi khi tạo giao dịch ví: " + ex.Message
                        };
                    }
                }

                // Update transfer fee stage and cashier for all orders
                foreach (var billOrder in bill.Orders)
                {
                    // These order updates run after the commit and outside the database
                    // transaction. If one of them throws, the outer catch returns Fail while the
                    // bill and wallet changes stay committed.
                    if (billOrder.Order?.OrderFin != null)
                    {
                        // The approver becomes the cashier of each order's transfer fee. BillPaid
                        // keeps the order out of future bills, since Create accepts only Debt.
                        billOrder.Order.OrderFin.TransferFeeCashierId = currentUser.UserId;
                        billOrder.Order.OrderFin.TransferFeeCashierUsername = currentUser.UserName;
                        billOrder.Order.OrderFin.TransferFeeStage = OrderFeeStage.BillPaid;
                        await _orderFinRepository.UpdateAsync(billOrder.Order.OrderFin);

                        // Update financial time tracking for transfer fee paid
                        var timeTrack = await _orderTimeTrackService.UpdateFinancialTimesAsync(
                            billOrder.OrderId,
                            transferFeeStage: OrderFeeStage.BillPaid,
                            updatedBy: currentUser.UserId,
                            updatedByUserName: currentUser.UserName,
                            currentTime: DateTimeOffset.Now);
                        // A failed time-track result is turned into an exception carrying its
                        // message, which ends the loop.
                        if (timeTrack.Result != Result.Success) throw new Exception(timeTrack.Message);

                        // Create track cho từng order
                        await _orderTrackService.CreateAsync(new OrderTrackModel
                        {
                            OrderId = billOrder.OrderId,
                            OrderCode = billOrder.OrderCode,
                            Name = $"Đã nhận tiền cước chuyển khoản từ hóa đơn {bill.Code}",
                            TrackActionType = TrackActionType.BillPaymentTransferSuccess,
                            CreatedBy = currentUser.UserId,
                            CreatedByUserName = currentUser.UserName,
                            PhoneContact = ""
                        });
                    }
                }

                // ProcessedOrderCount reports the bill's stored OrderCount, not the number of
                // orders updated in the loop.
                return new TransferPaymentBillResult
                {
                    Result = Result.Success,
                    Message = "Duyệt hóa đơn thành công",
                    Id = bill.Id,
                    Code = bill.Code,
                    ProcessedOrderCount = bill.OrderCount,
                    TotalAmount = bill.TotalAmount
                };
            }
            catch (Exception ex)
            {
                // The exception message is added to the text returned to the caller.
                return new TransferPaymentBillResult
                {
                    Result = Result.Fail,
                    Message = "Lỗi khi duyệt hóa đơn: " + ex.Message
                };
            }
        }

    }
}

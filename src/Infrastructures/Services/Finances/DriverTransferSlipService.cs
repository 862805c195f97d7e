/*
 * Collects the cash a driver holds for orders (COD, pickup fee and delivery fee) into one transfer
 * slip. It then settles or returns that money by moving each amount between OrderFin stages:
 * HeldByDriver to Pending on Create, then to Credited or CreditedToClient on Approve, or back to
 * HeldByDriver on Cancel and Reject. Every step that changes money runs inside a DB transaction
 * that first takes the ICashHolderLock holder and order locks and then re-reads state, so two
 * sessions cannot act on the same driver's money at once. Preference updates, notifications and
 * order tracks run only after commit, and their failures are logged without undoing the money
 * change.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Extensions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lada.Framework.DTO.Results.Media;
using Soldevel.BackEnd.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;

public class DriverTransferSlipService : IDriverTransferSlipService
{
    private readonly IRepository<DriverTransferSlip> _slipRepository;
    private readonly IRepository<DriverTransferSlipOrder> _slipOrderRepository;
    private readonly IRepository<OrderFin> _orderFinRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<Wallet> _walletRepository;
    private readonly IRepository<Transaction> _transactionRepository;
    private readonly IRepository<Media> _mediaRepository;
    private readonly IRepository<UserPreference> _userPreferenceRepository;
    private readonly IUnifiedMediaService _unifiedMediaService;
    private readonly IUserService _userService;
    private readonly IOrderTrackService _orderTrackService;
    private readonly IOrderTimeTrackService _orderTimeTrackService;
    private readonly ILogger<DriverTransferSlipService> _logger;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Only Create reads this repository, to find whom to notify: the managers of non-deleted bank
    /// accounts with CanCollectCod.
    /// </summary>
    private readonly IRepository<BankAccount> _bankAccountRepository;

    /// <summary>
    /// Each Try call takes a lock tied to the DB transaction passed in and returns false when the
    /// lock can't be taken. Every caller then rolls back and returns a retry message, so these
    /// calls must come after BeginTransaction and before the reads that decide what to change.
    /// </summary>
    private readonly ICashHolderLock _cashHolderLock;

    /// <summary>
    /// Optional. When it is null, WalletHolderAsync always returns null, so HeldByDriverQuery puts
    /// no cutoff on orders and Approve skips its franchise-wallet check.
    /// </summary>
    private readonly IFranchiseLedgerService? _franchiseLedger;

    /// <summary>
    /// franchiseLedger defaults to null, so the service can be built without it; _franchiseLedger
    /// describes what that turns off.
    /// </summary>
    public DriverTransferSlipService(
        IRepository<DriverTransferSlip> slipRepository,
        IRepository<DriverTransferSlipOrder> slipOrderRepository,
        IRepository<OrderFin> orderFinRepository,
        IRepository<Order> orderRepository,
        IRepository<Wallet> walletRepository,
        IRepository<Transaction> transactionRepository,
        IRepository<Media> mediaRepository,
        IRepository<UserPreference> userPreferenceRepository,
        IUnifiedMediaService unifiedMediaService,
        IUserService userService,
        IOrderTrackService orderTrackService,
        IOrderTimeTrackService orderTimeTrackService,
        ILogger<DriverTransferSlipService> logger,
        INotificationService notificationService,
        IRepository<BankAccount> bankAccountRepository,
        ICashHolderLock cashHolderLock,
        IFranchiseLedgerService? franchiseLedger = null)
    {
        _franchiseLedger = franchiseLedger;
        _orderTimeTrackService = orderTimeTrackService;
        _bankAccountRepository = bankAccountRepository;
        _notificationService = notificationService;
        _slipRepository = slipRepository;
        _slipOrderRepository = slipOrderRepository;
        _orderFinRepository = orderFinRepository;
        _orderRepository = orderRepository;
        _walletRepository = walletRepository;
        _transactionRepository = transactionRepository;
        _mediaRepository = mediaRepository;
        _userPreferenceRepository = userPreferenceRepository;
        _unifiedMediaService = unifiedMediaService;
        _userService = userService;
        _orderTrackService = orderTrackService;
        _logger = logger;
        _cashHolderLock = cashHolderLock;
    }

    /// <summary>
    /// Every rule break returns Result "Failed" with a message instead of throwing, and the outer
    /// catch turns any exception into the same shape. Checks run cheapest first, outside any
    /// transaction: an existing pending slip, the file count, the image check and whether any held
    /// money exists. The image is processed next, and only then is the transaction opened, so the
    /// I/O never runs while the locks are held.
    /// </summary>
    public async Task<DriverTransferSlipResult> Create(CreateDriverTransferSlipModel model, CurrentUser currentUser)
    {
        try
        {
            // Kiem tra lai gioi han 1 phieu/driver (race condition)
            var hasPending = await _slipRepository.Query()
                .AnyAsync(s => s.DriverUserId == currentUser.UserId
                               && s.Status == DriverTransferSlipStatus.Pending);

            if (hasPending)
            {
                return new DriverTransferSlipResult
                {
                    Result = "Failed",
                    Message = "Bạn đã có phiếu chuyển tiền đang chờ duyệt"
                };
            }

            // Exactly one file is required; a null list, an empty list or two files all fail here,
            // and only Files[0] is used afterwards.
            if (model.Files == null || model.Files.Count != 1)
            {
                return new DriverTransferSlipResult
                {
                    Result = "Failed",
                    Message = "Cần upload đúng 1 ảnh chuyển khoản"
                };
            }

            // Validate
            var isValidImage = await _unifiedMediaService.ValidateImageAsync(model.Files[0]);
            if (!isValidImage)
            {
                return new DriverTransferSlipResult
                {
                    Result = "Failed",
                    Message = "File tải lên không phải là ảnh hợp lệ"
                };
            }

            // Resolved once and reused by all three HeldByDriverQuery calls, so the pre-check, the
            // candidate ids and the loaded rows all use the same cutoff.
            FranchiseWalletHolder? walletHolder = await WalletHolderAsync(currentUser.UserId);

            // Lấy danh sách orders trước transaction để check bước 1 nhanh, tránh lock lâu
            var heldOrdersPreCheck = await HeldByDriverQuery(currentUser.UserId, walletHolder).AnyAsync();
            // A quick existence check taken without locks; it is repeated under lock below because
            // the held money can change in between.
            if (!heldOrdersPreCheck)
            {
                return new DriverTransferSlipResult
                {
                    Result = "Failed",
                    Message = "Không có đơn hàng nào cần nộp tiền"
                };
            }

            // Upload image ngoài transaction (I/O operation)
            var processResult = await _unifiedMediaService.ProcessImageAsync(
                model.Files[0],
                ImageType.PaymentSlip);

            // A failed image process returns before any transaction is opened, so nothing has been
            // written to the database at this point.
            if (processResult.Result != Result.Success)
            {
                return new DriverTransferSlipResult
                {
                    Result = "Failed",
                    Message = $"Lỗi khi xử lý ảnh: {processResult.Message}"
                };
            }

            // Bắt đầu transaction để đảm bảo atomic
            using var dbtransaction = _slipRepository.BeginTransaction();

            // (1) Chiếm quyền thao tác tiền của Account Holder trong chính DB transaction.
            if (!await _cashHolderLock.TryAcquireHolderAsync(dbtransaction, currentUser.UserId))
            {
                await dbtransaction.RollbackAsync();
                return new DriverTransferSlipResult
                {
                    Result = "Failed",
                    Message = "Đang có một thao tác khác trên tiền của bạn. Vui lòng thử lại sau ít giây."
                };
            }
            // (2) Re-check inside lock để chống race 2 phiên tab tạo đồng thời
            var stillHasPending = await _slipRepository.Query()
                .AnyAsync(s => s.DriverUserId == currentUser.UserId
                               && s.Status == DriverTransferSlipStatus.Pending);

            if (stillHasPending)
            {
                await dbtransaction.RollbackAsync();
                return new DriverTransferSlipResult
                {
                    Result = "Failed",
                    Message = "Bạn đã có phiếu chuyển tiền đang chờ duyệt"
                };
            }

            // The ids are read after the holder lock is taken, so they include any change another
            // session committed in the meantime; the order locks are then taken on exactly these
            // ids.
            var candidateIds = await HeldByDriverQuery(currentUser.UserId, walletHolder)
                .Select(of => of.Id)
                .ToListAsync();

            // Re-lock orders bên trong transaction
            if (!await _cashHolderLock.TryAcquireOrdersAsync(dbtransaction, candidateIds))
            {
                await dbtransaction.RollbackAsync();
                return new DriverTransferSlipResult
                {
                    Result = "Failed",
                    Message = "Đang có một thao tác khác trên tiền của bạn. Vui lòng thử lại sau ít giây."
                };
            }

            // The rows are reloaded with the same held-by-driver filter after the order locks and
            // limited to the locked ids. An order released between the two reads drops out, and no
            // order that wasn't locked can be added. Include loads Order for the code copied into
            // each slip line.
            var orderFins = await HeldByDriverQuery(currentUser.UserId, walletHolder)
                .Where(of => candidateIds.Contains(of.Id))
                .Include(of => of.Order)
                .ToListAsync();

            // This list can be empty even though the pre-check found rows, if another operation
            // moved the money between the pre-check and the locks.
            if (!orderFins.Any())
            {
                await dbtransaction.RollbackAsync();
                return new DriverTransferSlipResult
                {
                    Result = "Failed",
                    Message = "Không có đơn hàng nào cần nộp tiền"
                };
            }

            // Tạo media record
            var media = new Media
            {
                Id = Guid.NewGuid(),
                SystemPath = processResult.SystemPath,
                AltText = "Ảnh chuyển khoản - " + currentUser.UserName,
                Caption = $"Ảnh chuyển khoản nộp tiền từ lái xe {currentUser.UserName}",
                DisplayOrder = 1,
                CreatedTime = DateTimeOffset.Now,
                UpdatedTime = DateTimeOffset.Now,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName
            };

            // Inserted inside the same transaction as the slip that references it by MediaId, so
            // the two commit or roll back together.
            await _mediaRepository.InsertAsync(media);

            // Tính tổng tiền
            decimal totalCod = 0;
            decimal totalSourceFee = 0;
            decimal totalDestFee = 0;

            var slipOrders = new List<DriverTransferSlipOrder>();

            foreach (var of in orderFins)
            {
                // A component counts only when this driver is its cashier, its stage is
                // HeldByDriver and its amount is positive, because HeldByDriverQuery matches an
                // order when any one component qualifies. Example: CollectAmount 500,000 held by
                // this driver, SourceFee 20,000 held by another user and DestFee 15,000 held by
                // this driver give 500,000 + 0 + 15,000 = 515,000 for that line.
                var codForMe = of.CodCashierId == currentUser.UserId && of.CodStage == OrderFinEnum.OrderCodStage.HeldByDriver && of.CollectAmount > 0
                    ? of.CollectAmount : 0;
                var feeForMe = of.SourceFeeCashierId == currentUser.UserId && of.SourceFeeStage == OrderFinEnum.OrderFeeStage.HeldByDriver && of.SourceFee > 0
                    ? of.SourceFee : 0;
                var destFeeForMe = of.DestFeeCashierId == currentUser.UserId && of.DestFeeStage == OrderFinEnum.OrderFeeStage.HeldByDriver && of.DestFee > 0
                    ? of.DestFee : 0;

                // An order whose qualifying amounts add up to zero gets no slip line and adds
                // nothing to the totals or to OrderCount.
                if (codForMe + feeForMe + destFeeForMe <= 0)
                    continue;

                totalCod += codForMe;
                totalSourceFee += feeForMe;
                totalDestFee += destFeeForMe;

                // OrderId takes OrderFin.Id. Approve and RollbackOrderStages later look OrderFin
                // rows up by this value, so the two ids serve as the same key throughout.
                slipOrders.Add(new DriverTransferSlipOrder
                {
                    OrderId = of.Id,
                    OrderCode = of.Order?.Code ?? "",
                    CodAmount = codForMe,
                    SourceFeeAmount = feeForMe,
                    DestFeeAmount = destFeeForMe
                });
            }

            // Tạo mã phiếu
            var slipCode = await GenerateSlipCode();

            // Lấy FullName của driver từ User entity (1 round trip thay vì query lại sau)
            var driverUser = await _userService.GetByIdAsync(currentUser.UserId);
            // Falls back to the login name when the user record or its FullName is null; the same
            // value is stored on the slip and sent in the notification.
            var userFullName = driverUser?.FullName ?? currentUser.UserName;

            // Tạo phiếu
            var slip = new DriverTransferSlip
            {
                Code = slipCode,
                DriverUserId = currentUser.UserId,
                DriverUserName = currentUser.UserName,
                DriverFullName = userFullName,
                TotalCodAmount = totalCod,
                TotalSourceFeeAmount = totalSourceFee,
                TotalDestFeeAmount = totalDestFee,
                TotalAmount = totalCod + totalSourceFee + totalDestFee,
                OrderCount = slipOrders.Count,
                Status = DriverTransferSlipStatus.Pending,
                Note = model.Note ?? "",
                MediaId = media.Id,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName,
                CreatedTime = DateTimeOffset.Now,
                UpdatedTime = DateTimeOffset.Now
            };

            // Inserted before the slip lines because each line takes slip.Id below, which relies
            // on InsertAsync having set the id.
            await _slipRepository.InsertAsync(slip);

            // Tạo slip orders
            foreach (var so in slipOrders)
            {
                so.DriverTransferSlipId = slip.Id;
                so.CreatedBy = currentUser.UserId;
                so.CreatedByUserName = currentUser.UserName;
                so.UpdatedBy = currentUser.UserId;
                so.UpdatedByUserName = currentUser.UserName;
                so.CreatedTime = DateTimeOffset.Now;
                so.UpdatedTime = DateTimeOffset.Now;

                await _slipOrderRepository.InsertAsync(so);
            }

            // Cập nhật trạng thái OrderFin — tách per-fee, giữ CashierId
            foreach (var of in orderFins)
            {
                // Moves each component from HeldByDriver to Pending using the same three
                // conditions that built the amounts, so the slip lines and the stage changes cover
                // exactly the same money. The cashier id stays the driver's, which is what
                // RollbackOrderStages later matches on. A component held by someone else keeps its
                // stage.
                var changed = false;

                if (of.CodCashierId == currentUser.UserId
                    && of.CodStage == OrderFinEnum.OrderCodStage.HeldByDriver
                    && of.CollectAmount > 0)
                {
                    of.CodStage = OrderFinEnum.OrderCodStage.Pending;
                    changed = true;
                }
                if (of.SourceFeeCashierId == currentUser.UserId
                    && of.SourceFeeStage == OrderFinEnum.OrderFeeStage.HeldByDriver
                    && of.SourceFee > 0)
                {
                    of.SourceFeeStage = OrderFinEnum.OrderFeeStage.Pending;
                    changed = true;
                }
                if (of.DestFeeCashierId == currentUser.UserId
                    && of.DestFeeStage == OrderFinEnum.OrderFeeStage.HeldByDriver
                    && of.DestFee > 0)
                {
                    of.DestFeeStage = OrderFinEnum.OrderFeeStage.Pending;
                    changed = true;
                }

                if (changed)
                {
                    await _orderFinRepository.UpdateAsync(of);
                }
            }

            // The commit comes before the preference update and the notification, so a failure in
            // either of those cannot undo the slip; each has its own try and is only logged.
            await dbtransaction.CommitAsync();

            // Cập nhật LastPaymentTime cho driver (không ảnh hưởng transaction chính)
            try
            {
                // Only an existing preference row is updated; a driver with no row gets no
                // LastPaymentTime, and no row is created.
                var preference = await _userPreferenceRepository.Query()
                    .FirstOrDefaultAsync(p => p.UserId == currentUser.UserId);

                if (preference != null)
                {
                    preference.LastPaymentTime = DateTimeOffset.Now;
                    preference.UpdatedTime = DateTimeOffset.Now;
                    await _userPreferenceRepository.UpdateAsync(preference);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Lỗi cập nhật LastPaymentTime cho user {UserId}", currentUser.UserId);
                // Không throw — đây là operation phụ, không ảnh hưởng phiếu chuyển tiền
            }

            // Gửi notify cho staff có thể duyệt (có BankAccount CanCollectCod + ManagerUserId)
            try
            {
                // The approvers are the distinct ManagerUserId values of non-deleted accounts with
                // CanCollectCod. When there are none, no notification is sent and Create still
                // returns Success.
                var approverUserIds = await _bankAccountRepository.Query()
                    .Where(ba => ba.CanCollectCod
                              && ba.ManagerUserId != null
                              && !ba.IsDeleted)
                    .Select(ba => ba.ManagerUserId!.Value)
                    .Distinct()
                    .ToListAsync();

                if (approverUserIds.Any())
                {
                    // Amount uses the "N0" format, meaning digit grouping and no decimals in the
                    // current culture; for example, 515000 becomes 515,000 under an en-US culture.
                    await _notificationService.SendToUsersAsync(
                        "DRIVER_DEPOSIT_CREATED",
                        approverUserIds,
                        new Dictionary<string, string>
                        {
                            ["DriverName"] = userFullName,
                            ["Amount"] = slip.TotalAmount.ToString("N0"),
                            ["SlipCode"] = slipCode,
                            ["OrderCount"] = slipOrders.Count.ToString(),
                            ["SlipId"] = slip.Id.ToString()
                        });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Lỗi gửi thông báo nộp tiền cho phiếu {SlipCode}", slipCode);
            }

            return new DriverTransferSlipResult
            {
                Result = "Success",
                Message = "Tạo phiếu chuyển tiền thành công",
                Id = slip.Id,
                Code = slipCode
            };
        }
        catch (Exception ex)
        {
            // Any exception ends up here, including one thrown while the transaction is open. The
            // using declaration disposes the uncommitted transaction, and the exception text is
            // returned in Message.
            _logger.LogError(ex, "Lỗi tạo phiếu chuyển tiền cho user {UserId}", currentUser.UserId);
            return new DriverTransferSlipResult
            {
                Result = "Failed",
                Message = $"Lỗi khi tạo phiếu: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Only the driver who owns the slip may cancel it, and only while it is Pending. These checks
    /// read the slip before any lock is taken, so CloseSlipAsync reads the status again under lock
    /// before changing anything.
    /// </summary>
    public async Task<DriverTransferSlipResult> Cancel(int slipId, CurrentUser currentUser)
    {
        try
        {
            var slip = await _slipRepository.Query()
                .Include(s => s.Orders)
                .FirstOrDefaultAsync(s => s.Id == slipId);

            if (slip == null)
                return new DriverTransferSlipResult { Result = "Failed", Message = "Không tìm thấy phiếu" };

            if (slip.DriverUserId != currentUser.UserId)
                return new DriverTransferSlipResult { Result = "Failed", Message = "Bạn không có quyền hủy phiếu này" };

            if (slip.Status != DriverTransferSlipStatus.Pending)
                return new DriverTransferSlipResult { Result = "Failed", Message = "Chỉ có thể hủy phiếu đang chờ duyệt" };

            // Passing a null reason keeps any RejectReason already stored. A non-null return is a
            // lock message or a stale-status message, passed straight back to the caller.
            var closeError = await CloseSlipAsync(slip, DriverTransferSlipStatus.Cancelled, null, currentUser);
            if (closeError != null)
                return new DriverTransferSlipResult { Result = "Failed", Message = closeError };

            return new DriverTransferSlipResult
            {
                Result = "Success",
                Message = "Hủy phiếu thành công. Tiền đã được trả lại danh sách cần nộp.",
                Id = slip.Id,
                Code = slip.Code
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lỗi hủy phiếu {SlipId}", slipId);
            return new DriverTransferSlipResult
            {
                Result = "Failed",
                Message = $"Lỗi khi hủy phiếu: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Create refuses a second Pending slip, so there is normally at most one per driver; if
    /// several exist, the newest by CreatedTime is returned, and null means there are none.
    /// StatusName is fixed because only Pending slips are queried, and a null CreatedTime is
    /// replaced by the current time.
    /// </summary>
    public async Task<DriverTransferSlipSummary?> GetMyPendingSlip(int driverUserId)
    {
        var slip = await _slipRepository.Query()
            .Where(s => s.DriverUserId == driverUserId && s.Status == DriverTransferSlipStatus.Pending)
            .OrderByDescending(s => s.CreatedTime)
            .FirstOrDefaultAsync();

        if (slip == null) return null;

        return new DriverTransferSlipSummary
        {
            Id = slip.Id,
            Code = slip.Code,
            TotalAmount = slip.TotalAmount,
            TotalCodAmount = slip.TotalCodAmount,
            TotalSourceFeeAmount = slip.TotalSourceFeeAmount,
            TotalDestFeeAmount = slip.TotalDestFeeAmount,
            OrderCount = slip.OrderCount,
            Status = slip.Status,
            StatusName = "Chờ duyệt",
            Note = slip.Note,
            CreatedTime = slip.CreatedTime ?? DateTimeOffset.Now
        };
    }

    /// <summary>
    /// canApprove is computed once from the caller's roles (Founder, Accountant or
    /// DriverTransferSlip.Approve, compared ignoring case). Each row's CanApprove and CanReject
    /// flags combine it with that row's Pending status.
    /// </summary>
    public async Task<SmartTableResult<DriverTransferSlipItem>> Search(SmartTableParam param, CurrentUser currentUser)
    {
        var roles = await _userService.GetRolesAsync(currentUser.UserId);
        var canApprove = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase))
                      || roles.Any(r => r.Equals("Accountant", StringComparison.OrdinalIgnoreCase))
                      || roles.Any(r => r.Equals("DriverTransferSlip.Approve", StringComparison.OrdinalIgnoreCase));

        var query = _slipRepository.Query()
            .Include(s => s.Media)
            .AsQueryable();

        // Custom predicate filter
        if (param.Search?.PredicateObject != null)
        {
            var predicate = param.Search.PredicateObject;

            // The keyword is trimmed and lower-cased, then matched as a substring of the
            // lower-cased code, full name or user name. A keyword that is empty after trimming
            // adds no filter.
            if (predicate.Keyword != null)
            {
                var keyword = ((string)predicate.Keyword).Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    query = query.Where(s =>
                        s.Code.ToLower().Contains(keyword) ||
                        s.DriverFullName.ToLower().Contains(keyword) ||
                        s.DriverUserName.ToLower().Contains(keyword));
                }
            }

            if (predicate.Status != null)
            {
                DriverTransferSlipStatus status = predicate.Status;
                query = query.Where(s => s.Status == status);
            }

            // Applied only when both ends are given. Each end is cut to its date: a start at 15:30
            // on day D becomes 00:00 on D, and an end on day E becomes the last tick of E, so the
            // whole end day is included. Date drops the offset, and the implicit conversion back
            // to DateTimeOffset uses the local offset.
            if (predicate.CreatedStart != null && predicate.CreatedEnd != null)
            {
                DateTimeOffset startParam = predicate.CreatedStart;
                DateTimeOffset endParam = predicate.CreatedEnd;

                DateTimeOffset start = startParam.Date;
                DateTimeOffset end = endParam.Date.AddDays(1).AddTicks(-1);

                query = query.Where(s => s.CreatedTime >= start && s.CreatedTime <= end);
            }
        }

        // Force sort by CreatedTime DESC
        param.Sort = new Sort
        {
            Predicate = "CreatedTime",
            Reverse = true
        };

        // Any sort sent by the client has just been replaced with CreatedTime descending before
        // the param reaches this call. A null CreatedTime is shown as the current time, and the
        // two action flags are true only for Pending rows when the caller may approve.
        var gridData = await query.ToSmartTableResultAsync(param, s => new DriverTransferSlipItem
        {
            Id = s.Id,
            Code = s.Code,
            DriverUserId = s.DriverUserId,
            DriverUserName = s.DriverUserName,
            DriverFullName = s.DriverFullName,
            TotalCodAmount = s.TotalCodAmount,
            TotalSourceFeeAmount = s.TotalSourceFeeAmount,
            TotalDestFeeAmount = s.TotalDestFeeAmount,
            TotalAmount = s.TotalAmount,
            OrderCount = s.OrderCount,
            Status = s.Status,
            Note = s.Note,
            CreatedTime = s.CreatedTime ?? DateTimeOffset.Now,
            CreatedByUserName = s.CreatedByUserName,
            ApprovedBy = s.ApprovedBy,
            ApprovedByUsername = s.ApprovedByUsername,
            ApprovedDate = s.ApprovedDate,
            RejectReason = s.RejectReason,
            CanApprove = s.Status == DriverTransferSlipStatus.Pending && canApprove,
            CanReject = s.Status == DriverTransferSlipStatus.Pending && canApprove
        });

        // Fill media URLs (async)
        foreach (var item in gridData.Items)
        {
            // Each item on the page is loaded again with its Media to get the SystemPath. MediaUrl
            // is assigned only when the media exists and its path is non-empty.
            var slip = await _slipRepository.Query()
                .Include(s => s.Media)
                .FirstOrDefaultAsync(s => s.Id == item.Id);

            if (slip?.Media != null && !string.IsNullOrEmpty(slip.Media.SystemPath))
            {
                item.MediaUrl = await _unifiedMediaService.GetUrlBySystemPathAsync(slip.Media.SystemPath);
            }
        }

        return gridData;
    }

    /// <summary>
    /// Returns null when no slip has this id. The Orders → Order → Addresses include chain supplies
    /// the sender and recipient columns, and Media supplies the image URL. The approve and reject
    /// flags follow the same role rule as Search.
    /// </summary>
    public async Task<DriverTransferSlipDetailModel?> GetById(int id, CurrentUser currentUser)
    {
        var slip = await _slipRepository.Query()
            .Include(s => s.Orders)
                .ThenInclude(o => o.Order)
                    .ThenInclude(o => o.Addresses)
            .Include(s => s.Media)
            .FirstOrDefaultAsync(s => s.Id == id);

        if (slip == null) return null;

        // Kiểm tra quyền duyệt
        var roles = await _userService.GetRolesAsync(currentUser.UserId);
        var canApprove = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase))
                      || roles.Any(r => r.Equals("Accountant", StringComparison.OrdinalIgnoreCase))
                      || roles.Any(r => r.Equals("DriverTransferSlip.Approve", StringComparison.OrdinalIgnoreCase));

        var item = new DriverTransferSlipDetailModel
        {
            Id = slip.Id,
            Code = slip.Code,
            DriverUserId = slip.DriverUserId,
            DriverUserName = slip.DriverUserName,
            DriverFullName = slip.DriverFullName,
            TotalCodAmount = slip.TotalCodAmount,
            TotalSourceFeeAmount = slip.TotalSourceFeeAmount,
            TotalDestFeeAmount = slip.TotalDestFeeAmount,
            TotalAmount = slip.TotalAmount,
            OrderCount = slip.OrderCount,
            Status = slip.Status,
            Note = slip.Note,
            CreatedTime = slip.CreatedTime ?? DateTimeOffset.Now,
            CreatedByUserName = slip.CreatedByUserName,
            ApprovedBy = slip.ApprovedBy,
            ApprovedByUsername = slip.ApprovedByUsername,
            ApprovedDate = slip.ApprovedDate,
            RejectReason = slip.RejectReason,
            CanApprove = slip.Status == DriverTransferSlipStatus.Pending && canApprove,
            CanReject = slip.Status == DriverTransferSlipStatus.Pending && canApprove
        };

        if (slip.Media != null && !string.IsNullOrEmpty(slip.Media.SystemPath))
        {
            item.MediaUrl = await _unifiedMediaService.GetUrlBySystemPathAsync(slip.Media.SystemPath);
        }
        else
        {
            // An empty string is returned when the slip has no media or its path is empty.
            item.MediaUrl = "";
        }

        item.Orders = slip.Orders.Select(o =>
        {
            // The sender is the order's first PickupAddress and the recipient its first
            // DeliveryAddress. When the order or the address is missing, each contact field
            // becomes an empty string.
            var sender = o.Order?.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.PickupAddress);
            var recipient = o.Order?.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.DeliveryAddress);

            return new DriverTransferSlipOrderItem
            {
                OrderId = o.OrderId,
                OrderCode = o.OrderCode,
                CodAmount = o.CodAmount,
                SourceFeeAmount = o.SourceFeeAmount,
                DestFeeAmount = o.DestFeeAmount,
                SenderName = sender?.Name ?? "",
                SenderPhone = sender?.PhoneNumber1 ?? "",
                SenderAddress = sender?.Address1 ?? "",
                RecipientName = recipient?.Name ?? "",
                RecipientPhone = recipient?.PhoneNumber1 ?? "",
                RecipientAddress = recipient?.Address1 ?? "",
            };
        }).ToList();

        return item;
    }

    /// <summary>
    /// The role check, the slip load and the Pending check all run before the transaction. Inside
    /// it, the status is rechecked under lock, and the slip is checked against franchise holding
    /// and current OrderFin state before any money moves. Everything from wallet creation to the
    /// slip update commits together. Order tracks are written afterwards, and a failure there does
    /// not change the Success result.
    /// </summary>
    public async Task<DriverTransferSlipResult> Approve(int slipId, CurrentUser currentUser)
    {
        try
        {
            // Kiem tra quyen duyet
            var roles = await _userService.GetRolesAsync(currentUser.UserId);
            var canApprove = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase))
                          || roles.Any(r => r.Equals("Accountant", StringComparison.OrdinalIgnoreCase))
                          || roles.Any(r => r.Equals("DriverTransferSlip.Approve", StringComparison.OrdinalIgnoreCase));

            if (!canApprove)
                return new DriverTransferSlipResult { Result = "Failed", Message = "Bạn không có quyền duyệt phiếu" };

            var slip = await _slipRepository.Query()
                .Include(s => s.Orders)
                .FirstOrDefaultAsync(s => s.Id == slipId);

            if (slip == null)
                return new DriverTransferSlipResult { Result = "Failed", Message = "Không tìm thấy phiếu" };

            if (slip.Status != DriverTransferSlipStatus.Pending)
                return new DriverTransferSlipResult { Result = "Failed", Message = "Chỉ có thể duyệt phiếu đang chờ" };

            var now = DateTimeOffset.Now;
            // The fixed target stages for approval: fees move to CreditedToClient and COD moves to
            // Credited.
            var targetFeeStage = OrderFinEnum.OrderFeeStage.CreditedToClient;
            var targetCodStage = OrderFinEnum.OrderCodStage.Credited;

            using (var dbtransaction = _walletRepository.BeginTransaction())
            {
                try
                {
                    // Must be the first call inside the transaction: it takes the driver and order
                    // locks and rejects a slip that another session has already closed.
                    var chk = await LockAndRecheckPendingAsync(dbtransaction, slip);
                    if (chk != null)
                    {
                        await dbtransaction.RollbackAsync();
                        return new DriverTransferSlipResult { Result = "Failed", Message = chk };
                    }
                    // (4) Tìm hoặc tạo ví FENLELIX (WalletType=2).
                    var walletFenlelixWallet = await _walletRepository.Query()
                        .FirstOrDefaultAsync(w => w.UserId == currentUser.UserId && w.WalletType == WalletType.FenlelixWallet);

                    // The wallet belongs to the approving user, not the driver. When the approver
                    // has no wallet of type WalletType.FenlelixWallet, one is created with balance
                    // 0 and inserted in this transaction, so it exists before the deposit uses its
                    // Id.
                    if (walletFenlelixWallet == null)
                    {
                        walletFenlelixWallet = new Wallet
                        {
                            UserId = currentUser.UserId,
                            Balance = 0,
                            WalletType = WalletType.FenlelixWallet,
                            WalletStatus = WalletStatus.Active
                        };
                        walletFenlelixWallet = walletFenlelixWallet.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                        await _walletRepository.InsertAsync(walletFenlelixWallet);
                    }

                    // (5) Tạo Transaction gộp toàn bộ orders trong phiếu (1 phiếu = 1 TxId)
                    var deposit = new Transaction
                    {
                        Description = $"Nhận tiền từ phiếu chuyển tiền lái xe {slip.Code}",
                        WalletId = walletFenlelixWallet.Id,
                        Amount = slip.TotalAmount,
                        CashAmount = 0,
                        TransferAmount = slip.TotalAmount,
                        Note = slip.Note,
                        FromUserId = slip.DriverUserId,
                        TransactionType = TransactionType.DepositFromDriver,
                        TransactionDate = now,
                        TransactionDirection = TransactionDirection.Credit
                    };
                    // CashAmount is 0 and TransferAmount is the full total, so the whole deposit
                    // is recorded as a transfer. UpdateCommonGuid fills the audit fields, and its
                    // return value is kept.
                    deposit = deposit.UpdateCommonGuid(currentUser.UserId, currentUser.UserName);

                    // slip.Orders was loaded before the locks were taken, so its lines are
                    // compared with OrderFin rows read now, under lock, matched by OrderFin.Id.
                    var slipOrderIds = slip.Orders.Select(o => o.OrderId).ToList();
                    var orderFinList = await _orderFinRepository.Query()
                        .Where(of => slipOrderIds.Contains(of.Id)).ToListAsync();

                    // Đối chiếu phiếu với trạng thái tiền hiện tại của các đơn
                    var mismatches = CashCollectRules.VerifySlip(slip.Orders, orderFinList, slip.DriverUserId);

                    // Chặn duyệt khi phiếu có đơn thuộc ví bưu cục
                    var slipHolder = await WalletHolderAsync(slip.DriverUserId);
                    // Runs only when the driver resolves to a franchise wallet holder. Any slip
                    // order whose CreatedTime the holder Covers fails the whole approval; the
                    // message lists up to five order codes, plus ", ..." when there are more. The
                    // orders are read with AsNoTracking because only the code and creation time
                    // are needed.
                    if (slipHolder != null)
                    {
                        var slipOrders = await _orderRepository.Query()
                            .AsNoTracking()
                            .Where(o => slipOrderIds.Contains(o.Id))
                            .Select(o => new { o.Code, o.CreatedTime })
                            .ToListAsync();
                        var segmented = slipOrders
                            .Where(o => slipHolder.Covers(o.CreatedTime))
                            .Select(o => o.Code ?? string.Empty)
                            .ToList();
                        if (segmented.Count > 0)
                        {
                            await dbtransaction.RollbackAsync();
                            return new DriverTransferSlipResult
                            {
                                Result = "Failed",
                                Message =
                                    $"Phiếu có đơn do Ví bưu cục ghi ({string.Join(", ", segmented.Take(5))}{(segmented.Count > 5 ? ", ..." : "")}) — " +
                                    "tiền đã thuộc bưu cục nhượng quyền, không nộp FENLELIX. Hãy từ chối phiếu để lái xe lập lại."
                            };
                        }
                    }

                    // The slip is refused when VerifySlip reports any entry. The message gives the
                    // total count and at most five entries; for example, 7 mismatches show 5
                    // entries followed by ", ...".
                    if (mismatches.Count > 0)
                    {
                        await dbtransaction.RollbackAsync();
                        var mismatchText = string.Join(", ", mismatches.Take(5)) + (mismatches.Count > 5 ? ", ..." : "");
                        return new DriverTransferSlipResult
                        {
                            Result = "Failed",
                            Message = $"Phiếu không còn khớp với tiền lái xe đang chuyển khoản ({mismatches.Count} đơn: {mismatchText}). " +
                                      "Hãy từ chối phiếu để lái xe lập lại."
                        };
                    }

                    // Each slip line becomes one TransactionOrder carrying the slip's amounts.
                    // Only components with a positive amount on the line are moved to the
                    // approver. A line with no matching OrderFin row still gets a TransactionOrder
                    // but no stage change.
                    foreach (var slipOrder in slip.Orders)
                    {
                        var txo = new TransactionOrder
                        {
                            OrderId = slipOrder.OrderId,
                            CodAmount = slipOrder.CodAmount,
                            SourceFeeAmount = slipOrder.SourceFeeAmount,
                            DestFeeAmount = slipOrder.DestFeeAmount,
                            CreatedTime = now,
                            UpdatedTime = now
                        };

                        var orderFin = orderFinList.FirstOrDefault(of => of.Id == slipOrder.OrderId);
                        if (orderFin != null)
                        {
                            bool mutated = false;
                            if (slipOrder.CodAmount > 0)
                            {
                                // The approver becomes the current COD cashier. DeductCodFeeStage
                                // moves too when the fee is deducted from COD. The Original*
                                // fields are filled only while still null, so the first recorded
                                // collector and time are never overwritten by a later approval.
                                orderFin.CodCashierId = currentUser.UserId;
                                orderFin.CodCashierUsername = currentUser.UserName;
                                orderFin.CodStage = targetCodStage;
                                if (orderFin.PayFeeType == OrderFinEnum.PayFeeType.CollectCodDeductFee)
                                    orderFin.DeductCodFeeStage = targetFeeStage;
                                if (orderFin.OriginalCodCashierId == null)
                                {
                                    orderFin.OriginalCodCashierId = slip.DriverUserId;
                                    orderFin.OriginalCodCashierUsername = slip.DriverUserName;
                                    orderFin.CodCollectedTime = now;
                                }
                                mutated = true;
                            }
                            // The pickup and delivery fees follow the same pattern as COD, each
                            // moving to targetFeeStage on its own.
                            if (slipOrder.SourceFeeAmount > 0)
                            {
                                orderFin.SourceFeeCashierId = currentUser.UserId;
                                orderFin.SourceFeeCashierUsername = currentUser.UserName;
                                orderFin.SourceFeeStage = targetFeeStage;
                                if (orderFin.OriginalSourceFeeCashierId == null)
                                {
                                    orderFin.OriginalSourceFeeCashierId = slip.DriverUserId;
                                    orderFin.OriginalSourceFeeCashierUsername = slip.DriverUserName;
                                    orderFin.SourceFeeCollectedTime = now;
                                }
                                mutated = true;
                            }
                            if (slipOrder.DestFeeAmount > 0)
                            {
                                orderFin.DestFeeCashierId = currentUser.UserId;
                                orderFin.DestFeeCashierUsername = currentUser.UserName;
                                orderFin.DestFeeStage = targetFeeStage;
                                if (orderFin.OriginalDestFeeCashierId == null)
                                {
                                    orderFin.OriginalDestFeeCashierId = slip.DriverUserId;
                                    orderFin.OriginalDestFeeCashierUsername = slip.DriverUserName;
                                    orderFin.DestFeeCollectedTime = now;
                                }
                                mutated = true;
                            }
                            if (mutated)
                            {
                                await _orderFinRepository.UpdateAsync(orderFin);
                            }
                        }

                        deposit.TransactionOrders.Add(txo);
                    }

                    // (6) Cộng tiền vào ví FENLELIX + insert transaction
                    walletFenlelixWallet.Balance += slip.TotalAmount;
                    // BalanceAfterTransaction is read after the addition. Example: a balance of
                    // 1,000,000 and a slip total of 515,000 give 1,515,000 on both the wallet and
                    // the deposit.
                    deposit.BalanceAfterTransaction = walletFenlelixWallet.Balance;
                    await _transactionRepository.InsertAsync(deposit);
                    await _walletRepository.UpdateAsync(walletFenlelixWallet);

                    // (7) Update phiếu → Approved
                    slip.Status = DriverTransferSlipStatus.Approved;
                    slip.ApprovedBy = currentUser.UserId;
                    slip.ApprovedByUsername = currentUser.UserName;
                    slip.ApprovedDate = now;
                    // Links the slip to its deposit through deposit.Id, read after the deposit was
                    // inserted above.
                    slip.TransactionId = deposit.Id;
                    slip.UpdatedBy = currentUser.UserId;
                    slip.UpdatedByUserName = currentUser.UserName;
                    slip.UpdatedTime = now;
                    await _slipRepository.UpdateAsync(slip);

                    await dbtransaction.CommitAsync();
                }
                catch (Exception ex)
                {
                    // Any failure inside the transaction rolls it back and returns Failed here, so
                    // no wallet, balance, OrderFin or slip change is kept.
                    await dbtransaction.RollbackAsync();
                    return new DriverTransferSlipResult { Result = "Failed", Message = $"Lỗi khi tạo giao dịch: {ex.Message}" };
                }
            }

            // (8) Order track post-commit
            try
            {
                var trackModels = new List<OrderTrackModel>();
                foreach (var slipOrder in slip.Orders)
                {
                    // targetFeeStage is CreditedToClient here, so the time-track update always
                    // runs. Each stage argument is passed only for a component with a positive
                    // amount on this line, and null otherwise.
                    var timeTrack = targetFeeStage != OrderFinEnum.OrderFeeStage.CreditedToClient ? null :
                        await _orderTimeTrackService.UpdateFinancialTimesAsync(
                            slipOrder.OrderId,
                            slipOrder.SourceFeeAmount     > 0 ? targetFeeStage : null,
                            slipOrder.DestFeeAmount       > 0 ? targetFeeStage : null,
                            null,
                            slipOrder.CodAmount           > 0 ? targetCodStage : null,
                            null,
                            currentUser.UserId,
                            currentUser.UserName,
                            now);
                    // A failed time update is not success: it ends the post-commit step and is logged.
                    if (timeTrack != null && timeTrack.Result != Lada.Framework.DTO.Result.Success) throw new Exception(timeTrack.Message);

                    // The track name lists only the non-zero parts. Example: COD 500,000 and a
                    // delivery fee of 15,000 give a total of 515,000 with two parts, and the
                    // pickup fee is left out.
                    var parts = new List<string>();
                    if (slipOrder.CodAmount > 0) parts.Add($"COD: {CurrencyHelper.FormatCurrency(slipOrder.CodAmount)}");
                    if (slipOrder.SourceFeeAmount > 0) parts.Add($"Phí lấy: {CurrencyHelper.FormatCurrency(slipOrder.SourceFeeAmount)}");
                    if (slipOrder.DestFeeAmount > 0) parts.Add($"Phí giao: {CurrencyHelper.FormatCurrency(slipOrder.DestFeeAmount)}");
                    var total = slipOrder.CodAmount + slipOrder.SourceFeeAmount + slipOrder.DestFeeAmount;
                    var partText = string.Join(", ", parts);

                    trackModels.Add(new OrderTrackModel
                    {
                        OrderId = slipOrder.OrderId,
                        OrderCode = slipOrder.OrderCode,
                        Name = $"{currentUser.UserName} thu tiền {CurrencyHelper.FormatCurrency(total)} ({partText})",
                        OrderTrackType = OrderTrackType.DriverAction,
                        TrackActionType = TrackActionType.AcceptPaymentByFounder,
                        PicId = slip.DriverUserId,
                        PicUserName = slip.DriverUserName,
                        UpdatedBy = currentUser.UserId,
                        UpdatedByUserName = currentUser.UserName,
                        ActionSource = ActionSource.FromApp,
                        PhoneContact = ""
                    });
                }

                // All tracks are written in one CreateAsync call after the loop, so an exception
                // on any one order skips the tracks for every order. That exception is logged as a
                // warning, and the method still returns Success because the money change is
                // already committed.
                if (trackModels.Count > 0)
                {
                    await _orderTrackService.CreateAsync(trackModels);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Lỗi post-commit khi duyệt phiếu {SlipCode}", slip.Code);
            }

            return new DriverTransferSlipResult
            {
                Result = "Success",
                Message = "Duyệt phiếu thành công",
                Id = slip.Id,
                Code = slip.Code
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lỗi duyệt phiếu {SlipId}", slipId);
            return new DriverTransferSlipResult { Result = "Failed", Message = $"Lỗi: {ex.Message}" };
        }
    }

    /// <summary>
    /// Uses the same role rule as Approve. The reason is stored through CloseSlipAsync, which also
    /// returns the driver's amounts to HeldByDriver.
    /// </summary>
    public async Task<DriverTransferSlipResult> Reject(RejectDriverTransferSlipModel model, CurrentUser currentUser)
    {
        try
        {
            var roles = await _userService.GetRolesAsync(currentUser.UserId);
            var canApprove = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase))
                          || roles.Any(r => r.Equals("Accountant", StringComparison.OrdinalIgnoreCase))
                          || roles.Any(r => r.Equals("DriverTransferSlip.Approve", StringComparison.OrdinalIgnoreCase));

            if (!canApprove)
                return new DriverTransferSlipResult { Result = "Failed", Message = "Bạn không có quyền từ chối phiếu" };

            var slip = await _slipRepository.Query()
                .Include(s => s.Orders)
                .FirstOrDefaultAsync(s => s.Id == model.SlipId);

            if (slip == null)
                return new DriverTransferSlipResult { Result = "Failed", Message = "Không tìm thấy phiếu" };

            if (slip.Status != DriverTransferSlipStatus.Pending)
                return new DriverTransferSlipResult { Result = "Failed", Message = "Chỉ có thể từ chối phiếu đang chờ" };

            var closeError = await CloseSlipAsync(slip, DriverTransferSlipStatus.Rejected, model.Reason, currentUser);
            if (closeError != null)
                return new DriverTransferSlipResult { Result = "Failed", Message = closeError };

            return new DriverTransferSlipResult
            {
                Result = "Success",
                Message = "Đã từ chối phiếu. Đơn hàng đã được trả lại cho lái xe.",
                Id = slip.Id,
                Code = slip.Code
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Lỗi từ chối phiếu {SlipId}", model.SlipId);
            return new DriverTransferSlipResult { Result = "Failed", Message = $"Lỗi: {ex.Message}" };
        }
    }

    /// <summary>
    /// Matches non-deleted OrderFin rows in which at least one of COD, pickup fee or delivery fee
    /// is held by this driver with a positive amount. With a franchise wallet holder, only orders
    /// created before its Cutoff count, and a holder with no Cutoff matches nothing, so that driver
    /// can't create a slip. The query is returned unexecuted, so callers can add filters,
    /// projections or includes.
    /// </summary>
    private IQueryable<OrderFin> HeldByDriverQuery(int driverUserId, FranchiseWalletHolder? walletHolder)
    {
        var q = _orderFinRepository.Query()
            .Where(of => !of.IsDeleted && (
                (of.SourceFeeCashierId == driverUserId && of.SourceFeeStage == OrderFinEnum.OrderFeeStage.HeldByDriver && of.SourceFee > 0)
                || (of.DestFeeCashierId == driverUserId && of.DestFeeStage == OrderFinEnum.OrderFeeStage.HeldByDriver && of.DestFee > 0)
                || (of.CodCashierId == driverUserId && of.CodStage == OrderFinEnum.OrderCodStage.HeldByDriver && of.CollectAmount > 0)
            ));

        if (walletHolder == null)
            return q;

        var cutoff = walletHolder.Cutoff;
        if (cutoff == null)
            return q.Where(of => false);

        return q.Where(of => of.Order.CreatedTime < cutoff);
    }

    /// <summary>
    /// Returns null when no franchise ledger service was injected; otherwise it returns the holder
    /// resolved for the user, which may itself be null.
    /// </summary>
    private async Task<FranchiseWalletHolder?> WalletHolderAsync(int userId)
        => _franchiseLedger == null
            ? null
            : await _franchiseLedger.ResolveWalletHolderAsync(userId);

    /// <summary>
    /// Takes the driver lock and then the order locks, stopping at the first one that fails because
    /// || short-circuits. Once both are held, the slip's Status is read from the database by id
    /// rather than from the tracked entity, so a close committed by another session is seen. Null
    /// means the slip is still Pending; callers must roll back when the result is not null.
    /// </summary>
    private async Task<string?> LockAndRecheckPendingAsync(Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction, DriverTransferSlip slip)
    {
        if (!await _cashHolderLock.TryAcquireHolderAsync(transaction, slip.DriverUserId)
            || !await _cashHolderLock.TryAcquireOrdersAsync(transaction, slip.Orders.Select(o => o.OrderId)))
            return "Đang có một thao tác khác trên tiền của lái xe này. Vui lòng thử lại sau ít giây.";
        var statusAfterLock = await _slipRepository.Query()
            .Where(s => s.Id == slip.Id)
            .Select(s => s.Status)
            .FirstOrDefaultAsync();
        return statusAfterLock == DriverTransferSlipStatus.Pending
            ? null
            : "Phiếu đã được xử lý bởi một thao tác khác. Vui lòng tải lại.";
    }

    // Đóng phiếu (Cancel/Reject): trả tiền của các đơn về trạng thái HeldByDriver
    private async Task<string?> CloseSlipAsync(DriverTransferSlip slip, DriverTransferSlipStatus newStatus,
        string? rejectReason, CurrentUser currentUser)
    {
        // The transaction covers the locks, the stage rollback and the slip update, so the status
        // change and the orders' return to HeldByDriver commit together.
        using var dbtransaction = _slipRepository.BeginTransaction();
        var chk = await LockAndRecheckPendingAsync(dbtransaction, slip);
        if (chk != null)
        {
            await dbtransaction.RollbackAsync();
            return chk;
        }
        // Order stages are restored before the status changes. If restoring throws, the using
        // disposes the uncommitted transaction, and the caller's catch reports the error.
        await RollbackOrderStages(slip.Orders.Select(o => o.OrderId).ToList(), slip.DriverUserId);
        slip.Status = newStatus;
        if (rejectReason != null) slip.RejectReason = rejectReason;
        slip.UpdatedBy = currentUser.UserId;
        slip.UpdatedByUserName = currentUser.UserName;
        slip.UpdatedTime = DateTimeOffset.Now;
        await _slipRepository.UpdateAsync(slip);
        await dbtransaction.CommitAsync();
        return null;
    }

    /// <summary>
    /// Reverses Create's stage move: each component whose cashier is still this driver and whose
    /// stage is Pending goes back to HeldByDriver. Components already credited or held by another
    /// user are left alone, ids with no row are ignored, and only changed rows are updated.
    /// </summary>
    private async Task RollbackOrderStages(List<int> orderIds, int driverUserId)
    {
        var orderFins = await _orderFinRepository.Query()
            .Where(of => orderIds.Contains(of.Id))
            .ToListAsync();

        foreach (var of in orderFins)
        {
            var changed = false;
            if (of.CodCashierId == driverUserId && of.CodStage == OrderFinEnum.OrderCodStage.Pending)
            {
                of.CodStage = OrderFinEnum.OrderCodStage.HeldByDriver;
                changed = true;
            }
            if (of.SourceFeeCashierId == driverUserId && of.SourceFeeStage == OrderFinEnum.OrderFeeStage.Pending)
            {
                of.SourceFeeStage = OrderFinEnum.OrderFeeStage.HeldByDriver;
                changed = true;
            }
            if (of.DestFeeCashierId == driverUserId && of.DestFeeStage == OrderFinEnum.OrderFeeStage.Pending)
            {
                of.DestFeeStage = OrderFinEnum.OrderFeeStage.HeldByDriver;
                changed = true;
            }
            if (changed)
                await _orderFinRepository.UpdateAsync(of);
        }
    }

    /// <summary>
    /// Generate unique slip code with retry — handle race condition when 2 drivers create slip concurrently.
    /// Pattern: DTS + yyMMdd + NNN (e.g. DTS260429001).
    /// </summary>
    private async Task<string> GenerateSlipCode()
    {
        // The prefix uses the local date in yyMMdd form, so numbering restarts each day.
        var today = DateTimeOffset.Now;
        var prefix = $"DTS{today:yyMMdd}";
        var attempt = 0;
        const int maxAttempts = 5;

        // When all five attempts find their code taken, the loop ends and the code becomes the
        // prefix followed by the current time as HHmmssfff, nine digits instead of three.
        while (attempt < maxAttempts)
        {
            // Takes the highest code for today in string order and adds one to its numeric tail. A
            // code shorter than the prefix plus three characters, or one with a non-numeric tail,
            // falls back to 1. Example: a last code ending in 007 gives 8, formatted with D3 as
            // 008.
            var lastSlip = await _slipRepository.QueryAll()
                .Where(s => s.Code.StartsWith(prefix))
                .OrderByDescending(s => s.Code)
                .Select(s => s.Code)
                .FirstOrDefaultAsync();

            int nextNumber = 1;
            if (!string.IsNullOrEmpty(lastSlip) && lastSlip.Length >= prefix.Length + 3)
            {
                var numberPart = lastSlip.Substring(prefix.Length);
                if (int.TryParse(numberPart, out int n))
                    nextNumber = n + 1;
            }

            var newCode = $"{prefix}{nextNumber:D3}";

            // Re-check uniqueness
            var exists = await _slipRepository.Query()
                .AnyAsync(s => s.Code == newCode);

            if (!exists)
                return newCode;

            await Task.Delay(50 * (attempt + 1)); // backoff nhỏ trước khi retry
            attempt++;
        }

        // Fallback: thêm thời gian hiện tại nếu vẫn trùng
        return prefix + DateTimeOffset.Now.ToString("HHmmssfff");
    }
}

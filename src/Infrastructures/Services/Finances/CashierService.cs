/*
 * Records cash that drivers hand over to a collecting staff member, and reports how much each
 * driver still holds. Search and GetOrders first ask the visibility resolver which users the
 * caller may see. They then call stored procedures with fee and COD stage values taken from the
 * caller's roles, and Search adds this month's violations, last payment time, an overdue flag and
 * the next penalty to each row. CollectCashier does its work inside one database transaction: it
 * locks the driver, the collector and the orders, rejects orders whose money sits in a franchise
 * wallet, validates the split through CashCollectRules.PlanCollect, stamps the OrderFin rows,
 * credits the collector's cashier wallet with a Transaction and commits. Only after the commit
 * does it update the driver's last payment time, the order time tracks and the order history. Each
 * of those three steps catches its own exceptions, so a failure there leaves the committed
 * collection in place.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Rewards;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using UserCashViolationStatus = Lada.Framework.Data.Enums.ViolationStatus;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Linq;
using Soldevel.BackEnd.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Service quản lý nhân viên thu hộ
    /// </summary>
    public class CashierService : ICashierService
    {
        /// <summary>
        /// OrderFin rows are looked up by the order's Id, so an OrderFin Id equals the Id of its
        /// order throughout this class.
        /// </summary>
        private readonly IRepository<OrderFin> _orderFinRepository;
        private readonly IRepository<Wallet> _walletRepository;
        private readonly IRepository<Transaction> _transactionRepository;
        private readonly IRepository<Order> _orderRepository;
        /// <summary>
        /// Raw connection used through Dapper for the two stored procedures; the repositories are
        /// used for everything CollectCashier writes.
        /// </summary>
        private readonly IDbConnection _connection;
        private readonly IUserService _userService;
        private readonly IOrderTrackService _orderTrackService;
        private readonly IOrderTimeTrackService _orderTimeTrackService;
        private readonly IRepository<UserCashViolation> _violationRepository;
        private readonly IRepository<UserPreference> _userPreferenceRepository;
        private readonly IRepository<AutoPenaltyConfig> _penaltyConfigRepository;
        /// <summary>
        /// Consulted at the start of every public method to limit which drivers the caller can
        /// list, inspect or collect from.
        /// </summary>
        private readonly IReconciliationVisibilityResolver _visibilityResolver;
        /// <summary>
        /// Both locking calls receive the open wallet transaction, and CollectCashier stops at the
        /// first lock it cannot get.
        /// </summary>
        private readonly ICashHolderLock _cashHolderLock;
        /// <summary>
        /// Optional dependency; when it is null, WalletHeldOrderCodesAsync returns an empty list
        /// and no order is blocked as wallet-held.
        /// </summary>
        private readonly IFranchiseLedgerService _franchiseLedger;

        public CashierService(
            IRepository<Wallet> walletRepository,
            IRepository<Transaction> transactionRepository,
            IDbConnection connection,
            IRepository<OrderFin> orderFinRepository,
            IRepository<Order> orderRepository,
            IUserService userService,
            IOrderTrackService orderTrackService,
            IOrderTimeTrackService orderTimeTrackService,
            IRepository<UserCashViolation> violationRepository,
            IRepository<UserPreference> userPreferenceRepository,
            IRepository<AutoPenaltyConfig> penaltyConfigRepository,
            IReconciliationVisibilityResolver visibilityResolver,
            ICashHolderLock cashHolderLock,
            IFranchiseLedgerService franchiseLedger = null)
        {
            // franchiseLedger defaults to null, so this service can be built without it. None of
            // the other arguments is checked for null.
            _franchiseLedger = franchiseLedger;
            _walletRepository = walletRepository;
            _transactionRepository = transactionRepository;
            _connection = connection;
            _orderFinRepository = orderFinRepository;
            _orderRepository = orderRepository;
            _userService = userService;
            _orderTrackService = orderTrackService;
            _orderTimeTrackService = orderTimeTrackService;
            _violationRepository = violationRepository;
            _userPreferenceRepository = userPreferenceRepository;
            _penaltyConfigRepository = penaltyConfigRepository;
            _visibilityResolver = visibilityResolver;
            _cashHolderLock = cashHolderLock;
        }

        /// <summary>
        /// Tìm kiếm danh sách nhân viên thu hộ
        /// </summary>
        public async Task<SmartTableResult<CashierBalanceItem>> Search(SmartTableParam param, int userId)
        {
            // Returned unchanged, with no rows and a total of 0, when there is no predicate object
            // or the caller may see nobody.
            var result = new SmartTableResult<CashierBalanceItem>
            {
                Items = new List<CashierBalanceItem>(),
                TotalRecord = 0,
            };
            // Everything below, including the stored procedure call, runs only when the search
            // carries a predicate object.
            if (param.Search.PredicateObject is { })
            {
                var visibility = await _visibilityResolver.ResolveAsync(userId);
                // When the resolver yields no usable user set, the method returns the empty result
                // without touching the database.
                if (!CashierScope.TryGetUserIdsParameter(visibility, out var userIdsParam))
                    return result;

                var parameters = new DynamicParameters();
                parameters.Add("@UserIds", userIdsParam);

                var predicateObject = param.Search.PredicateObject;
                // The keyword is trimmed and lower-cased, so "  ABC " is sent as "abc". When it is
                // null, no @Keyword parameter is added at all.
                if (predicateObject.Keyword != null)
                {
                    string keyword = predicateObject.Keyword;
                    keyword = keyword.Trim().ToLower();
                    parameters.Add("@Keyword", keyword);
                }

                // This writes back into the caller's param object: a PageIndex of 0 becomes 1, and
                // a PageSize of -5 becomes 15.
                if (param.Pagination.PageIndex <= 0)
                    param.Pagination.PageIndex = 1;
                if (param.Pagination.PageSize <= 0)
                    param.Pagination.PageSize = 15;

                parameters.Add("@PageNumber", param.Pagination.PageIndex);
                parameters.Add("@PageSize", param.Pagination.PageSize);

                // The stages come from the caller's roles, not from the listed cashiers. The same
                // fee stage is sent as both the destination and the source fee stage.
                var orderFeeStage = await GetFeeStageByUserId(userId);
                var orderFeeStageId = (int)orderFeeStage;
                var orderCodStage = await GetCodStageByUserId(userId);
                var codStageId = (int)orderCodStage;

                parameters.Add("@DestFeeCurrentStage", orderFeeStageId);
                parameters.Add("@SourceFeeCurrentStage", orderFeeStageId);
                parameters.Add("@CodCurrentStage", codStageId);

                // Stored procedure trả về tổng số bản ghi trước, danh sách sau
                var multi = await _connection.QueryMultipleAsync(
                    "[dbo].[sp_GetCashierBalance]",
                    parameters,
                    commandType: CommandType.StoredProcedure);

                // Reads must follow the procedure's result-set order. If the first set is empty,
                // ReadFirstOrDefaultAsync yields 0.
                var totalRecord = await multi.ReadFirstOrDefaultAsync<int>();
                var cashierBalances = (await multi.ReadAsync<CashierBalanceItem>()).ToList();

                // Enrich violation info for each driver
                await EnrichViolationInfo(cashierBalances);

                // The rows are assigned after enrichment. Enrichment failures are swallowed, so
                // rows may lack violation and penalty data.
                result.Items = cashierBalances;
                result.TotalRecord = totalRecord;
            }

            return result;
        }

        /// <summary>
        /// Lấy danh sách đơn hàng của một cashier
        /// </summary>
        public async Task<List<CashierBalanceOrderItem>> GetOrders(int userId, int currentUserId)
        {
            // Visibility is resolved for the requesting user, and the target userId must fall
            // inside it.
            var visibility = await _visibilityResolver.ResolveAsync(currentUserId);
            if (!CashierScope.CanSee(visibility, userId))
            {
                // Non-privileged staff probing another driver's order list → empty, not someone else's data.
                return new List<CashierBalanceOrderItem>();
            }

            var parameters = new DynamicParameters();
            parameters.Add("@UserId", userId);

            // As in Search, the stages sent to the procedure follow the requesting user's roles
            // rather than the driver's.
            var orderFeeStage = await GetFeeStageByUserId(currentUserId);
            var orderFeeStageId = (int)orderFeeStage;
            var orderCodStage = await GetCodStageByUserId(currentUserId);
            var codStageId = (int)orderCodStage;

            parameters.Add("@DestFeeCurrentStage", orderFeeStageId);
            parameters.Add("@SourceFeeCurrentStage", orderFeeStageId);
            parameters.Add("@CodCurrentStage", codStageId);

            var data = await _connection.QueryAsync<CashierBalanceOrderItem>(
                "[dbo].[sp_GetCashierOrders]",
                parameters,
                commandType: CommandType.StoredProcedure);

            // Returns whatever rows the procedure produced, possibly none, as a new list.
            return data.ToList();
        }

        /// <summary>
        /// Lấy mã các đơn mà tiền đã nằm ở ví bưu cục nhượng quyền của người nộp
        /// (ví của holder bao phủ thời điểm tạo đơn).
        /// </summary>
        private async Task<List<string>> WalletHeldOrderCodesAsync(int holderUserId, IReadOnlyCollection<int> orderIds)
        {
            // The database is not touched when the ledger service is absent or the id list is
            // empty.
            if (_franchiseLedger is null || orderIds.Count == 0) return new List<string>();
            // A null resolver means the holder has no franchise wallet, so no order counts as
            // wallet-held.
            var resolver = await _franchiseLedger.ResolveWalletHolderAsync(holderUserId);
            if (resolver is null) return new List<string>();

            // Reads only code and creation time without change tracking, since these rows are only
            // inspected.
            var orders = await _orderRepository.Query().AsNoTracking()
                .Where(o => orderIds.Contains(o.Id))
                .Select(o => new { o.Code, o.CreatedTime })
                .ToListAsync();

            // An order counts as wallet-held when the holder's wallet period covers its creation
            // time. A null Code becomes an empty string, so the error message still gets one entry
            // per order.
            return orders
                .Where(o => resolver.Covers(o.CreatedTime))
                .Select(o => o.Code ?? string.Empty)
                .ToList();
        }

        /// <summary>
        /// Nhận tiền từ lái xe (Collect Cashier)
        /// </summary>
        public async Task<BaseResult> CollectCashier(CollectCashierModel model)
        {
            // Starts empty. Every early exit below sets ERROR with a message, and SUCCESS is set
            // only after the commit and the follow-up steps.
            var result = new BaseResult();

            // The collector is model.UpdatedBy, and the payer, model.FromUserId, must be inside
            // the collector's visibility. Otherwise nothing is locked or written.
            var visibility = await _visibilityResolver.ResolveAsync(model.UpdatedBy);
            if (!CashierScope.CanSee(visibility, model.FromUserId))
            {
                result.Result = Result.ERROR;
                result.Message = "Không tìm thấy người nộp tiền trong phạm vi quản lý của bạn.";
                return result;
            }
            // One timestamp is shared by the transaction, its order lines and every
            // first-collection time stamped below.
            var currentTime = DateTimeHelper.CurrentTime();
            // Stages follow the collector's roles. These values are written onto OrderFin and
            // later into the time tracks.
            var orderFeeStage = await GetFeeStageByUserId(model.UpdatedBy);
            var orderCodStage = await GetCodStageByUserId(model.UpdatedBy);

            // The transaction is opened through the wallet repository and disposed when the method
            // returns. Each error path rolls it back before returning.
            using var dbtransaction = _walletRepository.BeginTransaction();

            try
            {
                // A null OrderList is treated as empty, and duplicate ids are removed, so each
                // order is locked and loaded once.
                var orderIds = (model.OrderList ?? new List<CollectCashierOrderModel>())
                    .Select(o => o.Id).Distinct().ToList();

                // Khóa người nộp tiền và các đơn trong giao dịch để tránh thu trùng
                var holderLocked = await _cashHolderLock.TryAcquireHolderAsync(dbtransaction, model.FromUserId);
                // When the collector is the payer, the second holder lock is skipped because that
                // user is already locked. If the payer lock fails, the collector lock is not
                // attempted.
                var collectorLocked = holderLocked && (model.UpdatedBy == model.FromUserId
                    || await _cashHolderLock.TryAcquireHolderAsync(dbtransaction, model.UpdatedBy));
                // The holder and the collector are locked before the orders. If any lock cannot be
                // taken, the request fails at once and asks the user to retry, so two collections
                // for the same driver, collector wallet or order never run together.
                if (!collectorLocked || !await _cashHolderLock.TryAcquireOrdersAsync(dbtransaction, orderIds))
                {
                    // Reached when the payer, collector or order lock was refused. The order lock
                    // is tried only after both user locks succeed.
                    await dbtransaction.RollbackAsync();
                    result.Result = Result.ERROR;
                    result.Message = "Đang có một thao tác khác trên tiền của người này. Vui lòng thử lại sau ít giây.";
                    return result;
                }

                // Tracked query, because these entities are changed and saved in the loop below.
                var orderFins = await _orderFinRepository.Query()
                    .Where(o => orderIds.Contains(o.Id))
                    .ToListAsync();

                // Đơn có tiền đã nằm ở ví bưu cục thì không được nộp qua quỹ
                var walletOrders = await WalletHeldOrderCodesAsync(model.FromUserId, orderIds);
                // A single wallet-held order aborts the whole collection, so no order in the
                // request is partly collected.
                if (walletOrders.Count > 0)
                {
                    await dbtransaction.RollbackAsync();
                    result.Result = Result.ERROR;
                    result.Message = $"Đơn {string.Join(", ", walletOrders)} do Ví bưu cục ghi — tiền đã thuộc bưu cục nhượng quyền, không nộp qua Quỹ FENLELIX.";
                    return result;
                }

                // Kiểm tra và phân bổ số tiền thu cho từng đơn
                var plan = CashCollectRules.PlanCollect(
                    model.OrderList, orderFins, model.FromUserId,
                    orderFeeStage, orderCodStage, model.CashAmount);
                // PlanCollect checks the requested orders against the loaded OrderFin rows, the
                // payer and the stages. It rejects the request with its own error text.
                if (!plan.IsValid)
                {
                    await dbtransaction.RollbackAsync();
                    result.Result = Result.ERROR;
                    result.Message = plan.Error;
                    return result;
                }

                // The planned values replace the client's figures on the model. The transaction,
                // OrderFin stamps, time tracks and history all use these validated amounts.
                model.OrderList = plan.Orders.ToList();
                model.TotalAmount = plan.TotalAmount;
                model.CashAmount = plan.CashAmount;
                model.TransferAmount = plan.TransferAmount;

                var wallet = new Wallet();

                // Looks for the collector's cashier wallet only. Other wallet types owned by the
                // same user are ignored.
                var walletExisted = await _walletRepository.Query()
                    .FirstOrDefaultAsync(w => w.UserId == model.UpdatedBy
                        && w.WalletType == WalletType.CashierWallet);

                if (walletExisted is not null)
                {
                    wallet = walletExisted;
                }
                else
                {
                    wallet = new Wallet
                    {
                        UserId = model.UpdatedBy,
                        Balance = 0,
                        WalletType = WalletType.CashierWallet,
                        WalletStatus = WalletStatus.Active,
                    }.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                    // A new wallet starts at balance 0. Its Id is read right below for the
                    // transaction, after this insert.
                    await _walletRepository.InsertAsync(wallet);
                }

                // The transaction records the planned total together with its cash and transfer
                // split, as a credit to the collector's wallet from the payer.
                var transaction = new Transaction
                {
                    Description = $"Nhận tiền từ lái xe",
                    WalletId = wallet.Id,
                    Amount = model.TotalAmount,
                    CashAmount = model.CashAmount,
                    TransferAmount = model.TransferAmount,
                    Note = model.Note,
                    FromUserId = model.FromUserId,
                    TransactionType = TransactionType.Collect,
                    TransactionDate = currentTime,
                    TransactionDirection = TransactionDirection.Credit,
                }.UpdateCommonGuid(model.UpdatedBy, model.UpdatedByUserName);

                // Cập nhật OrderFin để set CashierId và Stage
                foreach (var order in model.OrderList)
                {
                    // A TransactionOrder line is added for every planned order, even when no
                    // OrderFin row was found or every amount is zero.
                    var transactionOrder = new TransactionOrder
                    {
                        OrderId = order.Id,
                        CodAmount = order.CodAmount,
                        SourceFeeAmount = order.SourceFee,
                        DestFeeAmount = order.DestFee,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                    };

                    var orderFin = orderFins.FirstOrDefault(o => o.Id == order.Id);

                    // Only a loaded OrderFin with a positive Id is stamped. Other orders still get
                    // their TransactionOrder line.
                    if (orderFin is not null && orderFin.Id > 0)
                    {
                        // Người thu gốc và thời điểm thu chỉ được ghi khi chưa có
                        bool hasUpdate = false;
                        // The current COD cashier and stage are overwritten on each collection,
                        // while the original cashier and time are kept from the first one.
                        // Example: driver pays collector A, then A hands over to an accountant;
                        // OriginalCodCashierId stays A, and CodCashierId becomes the accountant.
                        if (order.CodAmount > 0)
                        {
                            orderFin.CodCashierId = model.UpdatedBy;
                            orderFin.CodCashierUsername = model.UpdatedByUserName;
                            orderFin.CodStage = orderCodStage;
                            // For orders whose fee is deducted from COD, collecting the COD also
                            // moves the deducted fee to the collector's fee stage.
                            if (orderFin.PayFeeType == OrderFinEnum.PayFeeType.CodDeductFee)
                            {
                                orderFin.DeductCodFeeStage = orderFeeStage;
                            }
                            if (!orderFin.OriginalCodCashierId.HasValue)
                            {
                                orderFin.OriginalCodCashierId = model.UpdatedBy;
                                orderFin.OriginalCodCashierUsername = model.UpdatedByUserName;
                                orderFin.CodCollectedTime = currentTime;
                            }
                            hasUpdate = true;
                        }

                        // Pickup fee follows the same rule: the current cashier and stage are
                        // replaced, and the original cashier and time are written only once.
                        if (order.SourceFee > 0)
                        {
                            orderFin.SourceFeeCashierId = model.UpdatedBy;
                            orderFin.SourceFeeCashierUsername = model.UpdatedByUserName;
                            orderFin.SourceFeeStage = orderFeeStage;
                            if (!orderFin.OriginalSourceFeeCashierId.HasValue)
                            {
                                orderFin.OriginalSourceFeeCashierId = model.UpdatedBy;
                                orderFin.OriginalSourceFeeCashierUsername = model.UpdatedByUserName;
                                orderFin.SourceFeeCollectedTime = currentTime;
                            }
                            hasUpdate = true;
                        }

                        // Delivery fee follows the same rule as the pickup fee, using the fee
                        // stage.
                        if (order.DestFee > 0)
                        {
                            orderFin.DestFeeCashierId = model.UpdatedBy;
                            orderFin.DestFeeCashierUsername = model.UpdatedByUserName;
                            orderFin.DestFeeStage = orderFeeStage;
                            if (!orderFin.OriginalDestFeeCashierId.HasValue)
                            {
                                orderFin.OriginalDestFeeCashierId = model.UpdatedBy;
                                orderFin.OriginalDestFeeCashierUsername = model.UpdatedByUserName;
                                orderFin.DestFeeCollectedTime = currentTime;
                            }
                            hasUpdate = true;
                        }

                        // An order with no positive amount leaves its OrderFin row unsaved.
                        if (hasUpdate)
                        {
                            await _orderFinRepository.UpdateAsync(orderFin);
                        }
                    }

                    transaction.TransactionOrders.Add(transactionOrder);
                }

                // Example: a balance of 100,000 plus a total of 250,000 gives 350,000, which is
                // also stored on the transaction as its resulting balance.
                wallet.Balance += model.TotalAmount;
                transaction.BalanceAfterTransaction = wallet.Balance;

                // The transaction is saved with its TransactionOrder lines attached, then the
                // wallet's new balance is saved.
                await _transactionRepository.InsertAsync(transaction);
                await _walletRepository.UpdateAsync(wallet);

                // Everything after the commit runs outside the transaction, so its failures cannot
                // undo the collection.
                await dbtransaction.CommitAsync();

                // Cập nhật UserPreference.LastPaymentTime cho lái xe đã nộp tiền
                await UpdateLastPaymentTime(model.FromUserId, currentTime);

                // Cập nhật OrderTimeTrack với thời gian nộp tiền cho các đơn hàng
                await UpdateOrderTimeTrackFinancialTimes(model, orderFeeStage, orderCodStage);

                // Tạo OrderTrack cho các đơn hàng được thu tiền
                await CreateOrderTracksForCollectedOrders(model);

                // The follow-up steps above swallow their own errors, so success here does not
                // guarantee that history or time tracks were written.
                result.Result = Result.SUCCESS;
            }
            catch (Exception ex)
            {
                // Any exception before the commit discards the whole collection, and its message
                // is returned to the caller.
                await dbtransaction.RollbackAsync();
                result.Result = Result.ERROR;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Cập nhật LastPaymentTime cho UserPreference của lái xe
        /// </summary>
        private async Task UpdateLastPaymentTime(int driverUserId, DateTimeOffset paymentTime)
        {
            try
            {
                // A zero or negative driver id is ignored without any query.
                if (driverUserId <= 0)
                    return;

                var preference = await _userPreferenceRepository.Query()
                    .FirstOrDefaultAsync(p => p.UserId == driverUserId);

                // An existing preference has only its last payment time and update time changed.
                if (preference is not null)
                {
                    preference.LastPaymentTime = paymentTime;
                    preference.UpdatedTime = paymentTime;
                    await _userPreferenceRepository.UpdateAsync(preference);
                }
                else
                {
                    // A missing preference is created for the driver, with user id 1 named
                    // "system" recorded as creator and updater.
                    var newPreference = new UserPreference
                    {
                        UserId = driverUserId,
                        LastPaymentTime = paymentTime,
                        CreatedTime = paymentTime,
                        UpdatedTime = paymentTime,
                        IsDeleted = false,
                        CreatedBy = 1,
                        CreatedByUserName = "system",
                        UpdatedBy = 1,
                        UpdatedByUserName = "system"
                    };

                    await _userPreferenceRepository.InsertAsync(newPreference);
                }
            }
            catch (Exception ex)
            {
                // Failures are only printed to the console and never reach CollectCashier's
                // result.
                Console.WriteLine($"Warning: Exception in UpdateLastPaymentTime: {ex.Message}");
            }
        }
        /// <summary>
        /// Fills each cashier row from the violation, preference and penalty-config tables. An
        /// exception anywhere leaves the remaining rows partly filled and the search still
        /// succeeds.
        /// </summary>
        private async Task EnrichViolationInfo(List<CashierBalanceItem> cashiers)
        {
            // An empty page needs no lookups.
            if (!cashiers.Any()) return;

            try
            {
                var userIds = cashiers.Select(c => c.Id).ToList();

                // 1. Get violation count this month (exclude pardoned violations)
                var now = DateTimeHelper.CurrentTime();
                // The window runs from the first of the current month up to, but not including,
                // the first of the next. AddMonths carries December into January of the next year.
                var currentMonth = now.Month;
                var currentYear = now.Year;
                var monthStart = new DateTime(currentYear, currentMonth, 1);
                var monthEnd = monthStart.AddMonths(1);

                // Every status except Pardoned counts toward this month's total.
                var violations = await _violationRepository.Query()
                    .Where(v => userIds.Contains(v.UserId)
                        && v.BusinessDate >= monthStart
                        && v.BusinessDate < monthEnd
                        && v.Status != UserCashViolationStatus.Pardoned) // Exclude pardoned violations
                    .ToListAsync();

                // 2. Get LastPaymentTime from UserPreference
                var preferences = await _userPreferenceRepository.Query()
                    .Where(p => userIds.Contains(p.UserId))
                    .ToListAsync();

                // 3. Get penalty config từ database
                var penaltyConfig = await _penaltyConfigRepository.Query()
                    .Include(c => c.Levels)
                    .Where(c => c.IsEnabled && c.EffectiveTo == null)
                    .OrderByDescending(c => c.EffectiveFrom)
                    .FirstOrDefaultAsync();

                // Sử dụng giờ cutoff từ config, fallback: 10:00
                var cutoffTimeNextDay = penaltyConfig?.CutoffTimeNextDay ?? new TimeSpan(10, 0, 0); // Default: 10:00

                // 4. Map to cashier items
                foreach (var cashier in cashiers)
                {
                    // Cashiers without a preference row get a null LastPaymentTime.
                    var preference = preferences.FirstOrDefault(p => p.UserId == cashier.Id);
                    cashier.LastPaymentTime = preference?.LastPaymentTime;

                    cashier.ViolationCountThisMonth = violations.Count(v => v.UserId == cashier.Id);

                    // Tính toán OverdueTime và IsOverdue
                    var totalAmountDue = cashier.SourceFeeAmount + cashier.DestFeeAmount + cashier.CodAmount;
                    // Only cashiers still holding money get IsOverdue set, and rows with a zero
                    // total keep the value the procedure returned.
                    if (totalAmountDue > 0)
                    {
                        DateTimeOffset overdueTime;
                        if (cashier.EarliestCollectedTime.HasValue)
                        {
                            var earliestTime = cashier.EarliestCollectedTime.Value;
                            DateTimeOffset cutoffDate;
                            // Example with a 10:00 cutoff: money first collected at 09:00 on day D
                            // gives a mark of D 10:00 and an overdue time of D+1 10:00. Collected
                            // at 15:00 on D, the mark is D+1 10:00 and the overdue time is D+2
                            // 10:00.
                            if (earliestTime.TimeOfDay >= cutoffTimeNextDay)
                            {
                                // Thu sau hoặc bằng cutoff time: mốc = ngày hôm sau lúc cutoffTimeNextDay
                                cutoffDate = earliestTime.Date.AddDays(1).Add(cutoffTimeNextDay);
                            }
                            else
                            {
                                // Thu trước cutoff time: mốc = cùng ngày lúc cutoffTimeNextDay
                                cutoffDate = earliestTime.Date.Add(cutoffTimeNextDay);
                            }
                            overdueTime = cutoffDate.AddDays(1); // Một ngày sau mốc
                        }
                        else
                        {
                            // Không có EarliestCollectedTime (edge case): OverdueTime = cutoffTimeNextDay của ngày hôm nay
                            var today = now.Date;
                            // Without an earliest collection time, the cashier becomes overdue as
                            // soon as today's cutoff passes.
                            overdueTime = today.Add(cutoffTimeNextDay);
                        }
                        
                        // IsOverdue = NOW > OverdueTime
                        cashier.IsOverdue = now > overdueTime;
                    }

                    // Get penalty for next violation from DB config
                    var nextViolationCount = cashier.ViolationCountThisMonth + 1;
                    // The level is chosen for the violation that would come next, meaning this
                    // month's count plus one. When no level matches, the penalty fields are left
                    // as they were.
                    if (penaltyConfig?.Levels is not null
                        && penaltyConfig.Levels.Any())
                    {
                        // Find penalty level in DB config (pick the highest matching level)
                        var currentPenaltyLevel = penaltyConfig.Levels
                            .Where(l => nextViolationCount >= l.FromCount
                                && (l.ToCount == null || nextViolationCount <= l.ToCount.Value))
                            .OrderByDescending(l => l.FromCount)
                            .FirstOrDefault();
                        
                        // Example: levels 1–2 are warnings and level 3 has no upper bound with
                        // 50,000. A cashier with 2 violations has a next count of 3, gets 50,000
                        // and the text "Phạt 50,000₫". With 0 violations the text is "Nhắc nhở".
                        if (currentPenaltyLevel is not null)
                        {
                            cashier.CurrentPenaltyAmount = currentPenaltyLevel.PenaltyAmount;
                            cashier.PenaltyDescription = currentPenaltyLevel.ActionType == PenaltyActionType.WarningMessage
                                ? "Nhắc nhở"
                                : $"Phạt {currentPenaltyLevel.PenaltyAmount:#,0}₫";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log but don't fail the request
                Console.WriteLine($"Warning: Exception in EnrichViolationInfo: {ex.Message}");
            }
        }

        /// <summary>
        /// Xác định khâu nhận thay của Phòng Kế toán dựa trên vai trò người thu hộ
        /// </summary>
        /// <param name="userId">ID người thu hộ</param>
        /// <returns>OrderFeeStage: StageIII nếu Founder hoặc Accountant, ReceivingStage nếu khác</returns>
        private async Task<OrderFinEnum.OrderFeeStage> GetFeeStageByUserId(int userId)
        {
            // Lấy roles của user
            var roles = await _userService.GetRolesAsync(userId);
            // Role names are compared after upper-casing, so "Accountant" matches. This list has
            // no CO-FOUNDER, so a co-founder gets ReceivingStage for fees but AccountantValue for
            // COD.
            var headRoles = new List<string> { "FOUNDER", "ACCOUNTANT" };
            // A user with no roles falls through to ReceivingStage.
            if (roles.Any())
            {
                // Kiểm tra role
                var userRoles = roles.Select(u => u.ToUpper()).ToList();
                if (userRoles.Any(r => headRoles.Contains(r)))
                {
                    return OrderFinEnum.OrderFeeStage.StageIII;
                }
            }

            // Mặc định → ReceivingStage
            return OrderFinEnum.OrderFeeStage.ReceivingStage;
        }

        /// <summary>
        /// Cập nhật OrderTimeTrack với thời gian nộp tiền cho các đơn hàng
        /// </summary>
        private async Task UpdateOrderTimeTrackFinancialTimes(
            CollectCashierModel model,
            OrderFinEnum.OrderFeeStage orderFeeStage,
            OrderFinEnum.OrderCodStage orderCodStage)
        {
            try
            {
                // Lấy thông tin OrderFin để kiểm tra PayFeeType
                var orderIds = model.OrderList.Select(o => o.Id).ToList();
                var orderFins = await _orderFinRepository.Query()
                    .Where(of => orderIds.Contains(of.Id))
                    .ToListAsync();

                // Xây dựng list các OrderTimeTrackUpdateModel từ model
                var updateModels = new List<OrderTimeTrackUpdateModel>();

                foreach (var order in model.OrderList)
                {
                    // Xác định loại phí nào được thu
                    bool hasSourceFee = order.SourceFee > 0;
                    bool hasDestFee = order.DestFee > 0;
                    bool hasCod = order.CodAmount > 0;

                    // Xác định PayFeeType
                    var orderFin = orderFins.FirstOrDefault(o => o.Id == order.Id);
                    // True only when COD was collected in this call and the order's fee is
                    // deducted from COD. A missing OrderFin gives false.
                    bool isCodDeductFee = hasCod && orderFin?.PayFeeType == OrderFinEnum.PayFeeType.CodDeductFee;

                    // Orders with nothing collected produce no time-track update.
                    if (hasSourceFee || hasDestFee || hasCod)
                    {
                        var updateModel = new OrderTimeTrackUpdateModel
                        {
                            OrderId = order.Id,
                            SourceFeeStage = hasSourceFee ? orderFeeStage : null,
                            DestFeeStage = hasDestFee ? orderFeeStage : null,
                            TransferFeeStage = null,
                            CodStage = hasCod ? orderCodStage : null,
                            DeductCodFeeStage = isCodDeductFee ? orderFeeStage : null
                        };

                        updateModels.Add(updateModel);
                    }
                }

                // Cập nhật theo lô qua IOrderTimeTrackService
                if (updateModels.Any())
                {
                    // All orders go in one batch call. The time passed is taken here, separately
                    // from the collection timestamp used on OrderFin.
                    var result = await _orderTimeTrackService.UpdateFinancialTimesBatchAsync(
                        updateModels,
                        model.UpdatedBy,
                        model.UpdatedByUserName,
                        DateTimeOffset.Now);

                    // A non-success result is only printed to the console, and the collection
                    // stays committed.
                    if (result.Result != Result.SUCCESS)
                    {
                        // Log warning nhưng không fail toàn bộ transaction
                        // Vì đây là cập nhật phụ, không ảnh hưởng đến logic chính
                        Console.WriteLine($"Warning: Không thể cập nhật OrderTimeTrack: {result.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Log nhưng không fail toàn bộ transaction
                Console.WriteLine($"Warning: Exception in UpdateOrderTimeTrackFinancialTimes: {ex.Message}");
            }
        }

        /// <summary>
        /// Xác định khâu nhận thay của COD dựa trên vai trò cashier
        /// </summary>
        private async Task<OrderFinEnum.OrderCodStage> GetCodStageByUserId(int userId)
        {
            // Lấy roles của user
            var roles = await _userService.GetRolesAsync(userId);
            // Any of these roles, in any letter case, moves collected COD to AccountantValue;
            // everyone else gets DriverReceive.
            var headRoles = new List<string> { "FOUNDER", "CO-FOUNDER", "ACCOUNTANT" };
            if (roles.Any())
            {
                // Kiểm tra role
                var userRoles = roles.Select(u => u.ToUpper()).ToList();
                if (userRoles.Any(r => headRoles.Contains(r)))
                {
                    return OrderFinEnum.OrderCodStage.AccountantValue;
                }
            }

            // Mặc định → DriverReceive
            return OrderFinEnum.OrderCodStage.DriverReceive;
        }

        /// <summary>
        /// Tạo OrderTrack cho các đơn hàng được nhân viên thu tiền
        /// </summary>
        private async Task CreateOrderTracksForCollectedOrders(CollectCashierModel model)
        {
            try
            {
                // Lấy thông tin các đơn hàng để lấy OrderCode
                var orderIds = model.OrderList.Select(o => o.Id).ToList();
                // Orders are loaded only to read their codes. Planned orders missing from this
                // list get no history entry.
                var orders = await _orderRepository.Query()
                    .Where(o => orderIds.Contains(o.Id))
                    .ToListAsync();

                var trackModels = new List<OrderTrackModel>();

                // Lấy thông tin user
                var user = await _userService.GetByIdAsync(model.FromUserId);
                
                foreach (var orderItem in model.OrderList)
                {
                    var order = orders.FirstOrDefault(o => o.Id == orderItem.Id);
                    if (order is not null)
                    {
                        // Xác định các loại phí được thu
                        var feeDetails = new List<string>();
                        // Only positive parts are listed, so an order with COD and pickup fee
                        // shows two items and omits the delivery fee.
                        if (orderItem.CodAmount > 0)
                        {
                            feeDetails.Add($"COD: {CurrencyHelper.FormatCurrency(orderItem.CodAmount)}");
                        }
                        if (orderItem.SourceFee > 0)
                        {
                            feeDetails.Add($"Phí lấy: {CurrencyHelper.FormatCurrency(orderItem.SourceFee)}");
                        }
                        if (orderItem.DestFee > 0)
                        {
                            feeDetails.Add($"Phí giao: {CurrencyHelper.FormatCurrency(orderItem.DestFee)}");
                        }

                        // The total in the track text is the sum of the three parts of this order,
                        // not the whole transaction's amount.
                        var totalAmount = orderItem.CodAmount + orderItem.SourceFee + orderItem.DestFee;
                        var feeDetailsStr = string.Join(", ", feeDetails);

                        var trackModel = new OrderTrackModel
                        {
                            OrderId = order.Id,
                            OrderCode = order.Code,
                            Name = $"{model.UpdatedByUserName} thu tiền {CurrencyHelper.FormatCurrency(totalAmount)} ({feeDetailsStr})",
                            OrderTrackType = OrderTrackType.FinAndPayment,
                            TrackActionType = TrackActionType.CollectMoney,
                            PicId = user.Id,
                            PicUserName = user.UserName,
                            UpdatedBy = model.UpdatedBy,
                            UpdatedByUserName = model.UpdatedByUserName,
                            ActionSource = ActionSource.App,
                            PhoneContact = ""
                        };

                        trackModels.Add(trackModel);
                    }
                }

                // Tạo batch OrderTrack
                if (trackModels.Count > 0)
                {
                    // All history entries are created in one call, and none is made when no order
                    // was found.
                    await _orderTrackService.CreateAsync(trackModels);
                }
            }
            catch (Exception)
            {
                // Don't fail the collection when the history cannot be written
            }
        }
    }
}

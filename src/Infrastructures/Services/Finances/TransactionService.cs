/*
 * Serves wallet transaction data for reporting: a paged, filtered search with totals and per-day
 * balances, the detail of one transaction with its linked orders and wallets, aggregated
 * statistics, and a per-transaction balance history. Each public method checks access through the
 * caller's roles from IUserService: Founder or Accountant may view any wallet, and other users
 * only a wallet whose UserId matches their own. Transactions are filtered as Entity Framework Core
 * queries over IRepository<Transaction>.Query(). Past balances are rebuilt by working backwards
 * from the wallet's current Balance, counting In amounts as positive and Out amounts as negative.
 * The detail, statistics and balance-history methods turn any exception into a Fail result that
 * carries the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Holds no state of its own beyond the injected repositories and user service, so each call reads
/// fresh data and calls do not depend on one another's order.
/// </summary>
public class TransactionService : ITransactionService
{
    /// <summary>
    /// Repositories hand out queryable sets that the methods compose with Where and Include before
    /// running them with the async EF Core operators.
    /// </summary>
    private readonly IRepository<Transaction> _transactionRepository;
    private readonly IRepository<Wallet> _walletRepository;
    private readonly IRepository<TransactionOrder> _transactionOrderRepository;
    /// <summary>
    /// Supplies the role names that decide whether a caller may see every wallet or only their own.
    /// </summary>
    private readonly IUserService _userService;

    public TransactionService(
        IRepository<Transaction> transactionRepository,
        IRepository<Wallet> walletRepository,
        IRepository<TransactionOrder> transactionOrderRepository,
        IUserService userService)
    {
        // Stores the injected dependencies unchanged for use by every method.
        _transactionRepository = transactionRepository;
        _walletRepository = walletRepository;
        _transactionOrderRepository = transactionOrderRepository;
        _userService = userService;
    }

    #region Giao dịch

    /// <summary>
    /// Tìm kiếm tất cả giao dịch của ví
    /// </summary>
    public async Task<TransactionSearchResult> SearchWalletTransactions(SmartTableParam param, int userId)
    {
        // The query is only composed here and is run several times later: once for each total,
        // once for the daily history and once for the paged items.
        var query = _transactionRepository.Query();

        //xử lý dữ liệu lọc
        // Xác định UserId mục tiêu
        var roles = await _userService.GetRolesAsync(userId);
        // Nếu user là Founder hoặc Accountant → xem tất cả
        var isFounder = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
        // Role names are compared without regard to case, so "founder" and "FOUNDER" both grant
        // full access.
        var isAccountant = roles.Any(r => r.Equals("Accountant", StringComparison.OrdinalIgnoreCase));
        // else → chỉ xem ví của chính user
        //check wallet
        int? targetWalletId = null;
        // A requested WalletId counts only when it is greater than zero; zero or a negative value
        // leaves the target empty.
        if (param.Search.PredicateObject != null)
        {
            if (param.Search.PredicateObject.WalletId != null && param.Search.PredicateObject.WalletId > 0)
            {
                targetWalletId = param.Search.PredicateObject.WalletId;
            }
        }

        // Users without either role always get their own wallet, the first one whose UserId
        // matches, and any WalletId they passed is replaced; if they own no wallet they get an
        // empty result.
        if (!isFounder && !isAccountant)
        {
            var wallet = await _walletRepository.Query().FirstOrDefaultAsync(w => w.UserId == userId);
            if (wallet == null)
                return new TransactionSearchResult();
            targetWalletId = wallet.Id;
        }

        // A Founder or Accountant who gave no valid WalletId gets an empty result instead of
        // transactions from every wallet.
        if (!targetWalletId.HasValue)
            return new TransactionSearchResult();

        // Lọc theo WalletId
        query = query.Where(t => t.WalletId == targetWalletId.Value);

        // Lọc theo từ khóa
        if (param.Search.PredicateObject != null &&
            param.Search.PredicateObject.Keyword != null)
        {
            // The keyword is turned into a string, lower-cased and trimmed, then matched as a
            // substring of either the lower-cased Description or Note, so "  Phí " matches "phí
            // giao hàng".
            string keyword = param.Search.PredicateObject.Keyword.ToString().ToLower().Trim();
            query = query.Where(t =>
                t.Description.ToLower().Contains(keyword) ||
                t.Note.ToLower().Contains(keyword));
        }

        // Lọc theo loại giao dịch
        if (param.Search.PredicateObject != null &&
            param.Search.PredicateObject.TransactionType != null)
        {
            // The value goes through its string form into Enum.TryParse, so both an enum name and
            // its numeric text are accepted; a value that does not parse just skips this filter
            // and no error is raised.
            if (Enum.TryParse<TransactionType>(param.Search.PredicateObject.TransactionType.ToString(), out TransactionType transactionType))
            {
                query = query.Where(t => t.TransactionType == transactionType);
            }
        }

        // Lọc theo hướng giao dịch
        if (param.Search.PredicateObject != null &&
            param.Search.PredicateObject.TransactionDirection != null)
        {
            // Parsed the same way as the type filter; an unrecognized direction leaves the query
            // unfiltered by direction.
            if (Enum.TryParse<TransactionDirection>(param.Search.PredicateObject.TransactionDirection.ToString(), out TransactionDirection direction))
            {
                query = query.Where(t => t.TransactionDirection == direction);
            }
        }

        // Lọc theo ngày
        if (param.Search.PredicateObject != null &&
            param.Search.PredicateObject.CreatedStart != null &&
            param.Search.PredicateObject.CreatedEnd != null)
        {
            // The date filter applies only when both bounds are given; a single bound is ignored.
            DateTimeOffset startParam = param.Search.PredicateObject.CreatedStart;
            DateTimeOffset endParam = param.Search.PredicateObject.CreatedEnd;

            // Both bounds are moved to server local time before DateTimeHelper widens them to day
            // limits, so the day boundaries follow the server's time zone and not the caller's
            // offset.
            var startOfDay = DateTimeHelper.StartOfDay(startParam.ToLocalTime());
            var endOfDay = DateTimeHelper.EndOfDay(endParam.ToLocalTime());

            query = query.Where(t => t.CreatedTime >= startOfDay && t.CreatedTime <= endOfDay);
        }

        // Sắp xếp mặc định
        param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };

        // Tính toán thống kê từ dữ liệu đã lọc
        var totalIncome = await query
            .Where(t => t.TransactionDirection == TransactionDirection.In)
            .SumAsync(t => t.Amount);

        // Each total is a separate aggregate query over the filtered query before paging, so it
        // covers every matched transaction and not just the current page.
        var totalOutcome = await query
            .Where(t => t.TransactionDirection == TransactionDirection.Out)
            .SumAsync(t => t.Amount);

        // Cash and transfer totals sum over all matched rows, whatever their direction.
        var totalCash = await query
            .SumAsync(t => t.CashAmount);

        // The sort set above does not affect these sums; it applies only to the paged items
        // further down.
        var totalTransfer = await query
            .SumAsync(t => t.TransferAmount);

        // Lịch sử biến động số dư theo ngày (lấy số dư hiện tại của ví)
        var dailyBalanceHistory = new List<DailyBalanceHistory>();

        // Every matched transaction is loaded in ascending time order; this list only decides
        // which days appear in the history and where the history starts.
        var allTransactions = await query
            .OrderBy(t => t.CreatedTime.Value)
            .ToListAsync();

        // With no matched transactions the history stays an empty list, but the totals and paged
        // items are still returned.
        if (allTransactions.Any())
        {
            // The wallet's current Balance is the fixed point from which earlier balances are
            // worked out; if the wallet is missing it is treated as 0.
            var wallet = await _walletRepository.Query()
                .FirstOrDefaultAsync(w => w.Id == targetWalletId.Value);

            // The history starts at midnight of the earliest matched transaction's day, using that
            // transaction's own offset.
            var firstTime = allTransactions.First().CreatedTime.Value;
            var firstDayStart = new DateTimeOffset(firstTime.DateTime.Date, firstTime.Offset);
            // This second load ignores the keyword, type and direction filters and takes every
            // transaction of the wallet from that midnight onwards, so the balances reflect all
            // real movement.
            var walletTransactions = await _transactionRepository.Query()
                .Where(t => t.WalletId == targetWalletId.Value && t.CreatedTime >= firstDayStart)
                .OrderBy(t => t.CreatedTime.Value)
                .ToListAsync();

            // Net movement since the first day: for example, an In of 500,000 and an Out of
            // 200,000 give 300,000.
            var totalChange = walletTransactions.Sum(t => t.TransactionDirection == TransactionDirection.In
                ? t.Amount
                : -t.Amount);

            // Balance at the start of the first day equals the current balance minus that net
            // movement, for example 1,000,000 - 300,000 = 700,000.
            var initialBalance = (wallet?.Balance ?? 0) - totalChange;

            // Only days that contain at least one matched transaction get an entry; days with only
            // unmatched movement still count toward balances but produce no row.
            var dailyGroups = allTransactions
                .GroupBy(t => t.CreatedTime.Value.DateTime.Date)
                .OrderBy(g => g.Key)
                .ToList();

            // Reset at the start of each day below, so nothing is carried over from the previous
            // iteration.
            decimal currentBalance = initialBalance;

            foreach (var dailyGroup in dailyGroups)
            {
                // The day's movements come from the unfiltered wallet list, so a day's change
                // covers every transaction on that day and not just the matched ones.
                var transactionsInDay = walletTransactions
                    .Where(t => t.CreatedTime.Value.DateTime.Date == dailyGroup.Key)
                    .ToList();
                // The opening balance is worked out afresh from every earlier wallet movement
                // since the first day: with 700,000 as the start, a day-one In of 500,000 makes
                // day two open at 1,200,000.
                var startOfDayBalance = initialBalance + walletTransactions
                    .Where(t => t.CreatedTime.Value.DateTime.Date < dailyGroup.Key)
                    .Sum(t => t.TransactionDirection == TransactionDirection.In ? t.Amount : -t.Amount);
                currentBalance = startOfDayBalance;

                // Applies the day's signed amounts in turn; in the example, a day-two Out of
                // 200,000 closes that day at 1,000,000, which matches the current balance.
                foreach (var transaction in transactionsInDay)
                {
                    currentBalance += transaction.TransactionDirection == TransactionDirection.In
                        ? transaction.Amount
                        : -transaction.Amount;
                }

                var endOfDayBalance = currentBalance;
                // Positive or zero changes are shown with a plus sign in green, and negative ones
                // in red.
                var dailyChange = endOfDayBalance - startOfDayBalance;

                dailyBalanceHistory.Add(new DailyBalanceHistory
                {
                    Date = dailyGroup.Key,
                    FormattedDate = dailyGroup.Key.ToString("dd/MM/yyyy"),
                    StartOfDayBalance = startOfDayBalance,
                    EndOfDayBalance = endOfDayBalance,
                    DailyChange = dailyChange,
                    FormattedStartBalance = $"{startOfDayBalance:N0} VND",
                    FormattedEndBalance = $"{endOfDayBalance:N0} VND",
                    FormattedDailyChange = dailyChange >= 0 ? $"+{dailyChange:N0} VND" : $"{dailyChange:N0} VND",
                    ChangeColor = dailyChange >= 0 ? "green" : "red"
                });
            }
        }


        // ======================
        // PHÂN TRANG BẮT BUỘC
        // ======================
        var data = query
            .Include(t => t.Wallet).ThenInclude(w => w.User)
            .Include(t => t.RelatedWallet).ThenInclude(w => w.User)
            .Include(t => t.TransactionOrders)
            .ThenInclude(to => to.Order);

        // The sort forced earlier, newest CreatedTime first, overrides any sort the caller sent;
        // the included wallets, users and orders are loaded so ToItem can map them.
        var result = await data.ToSmartTableResultAsync(param, x => x.ToItem());

        // The paging fields are copied one by one from the smart-table result, and the statistics
        // and history are added next to them.
        return new TransactionSearchResult
        {
            // 👇 Gán trực tiếp các thuộc tính từ SmartTable
            Items = result.Items,
            TotalRecord = result.TotalRecord,
            NumberOfPages = result.NumberOfPages,
            From = result.From,
            To = result.To,
            LastPage = result.LastPage,

            // 👇 Kết quả thống kê
            TotalIncome = totalIncome,
            TotalOutcome = totalOutcome,
            TotalCash = totalCash,
            TotalTransfer = totalTransfer,

            // 👇 Lịch sử biến động số dư
            DailyBalanceHistory = dailyBalanceHistory
        };
    }

    /// <summary>
    /// Chi tiết một giao dịch
    /// </summary>
    public async Task<TransactionDetailResult> GetTransactionDetail(Guid transactionId, int userId)
    {
        // Starts with default values, so every early return below sends back only Result and
        // Message.
        var result = new TransactionDetailResult();

        try
        {
            // Loads in one query the source and related wallets with their users and, for every
            // linked order, its customer, OrderFin and addresses, because the mapping below reads
            // all of them.
            var transaction = await _transactionRepository.Query()
                .Include(t => t.Wallet).ThenInclude(w => w.User)
                .Include(t => t.RelatedWallet).ThenInclude(w => w.User)
                .Include(t => t.TransactionOrders).ThenInclude(to => to.Order).ThenInclude(o => o.Customer)
                .Include(t => t.TransactionOrders).ThenInclude(to => to.Order).ThenInclude(o => o.OrderFin)
                .Include(t => t.TransactionOrders).ThenInclude(to => to.Order).ThenInclude(o => o.Addresses)
                .FirstOrDefaultAsync(t => t.Id == transactionId);

            // An unknown id returns Fail with a "not found" message and does not raise an
            // exception.
            if (transaction == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy giao dịch";
                return result;
            }

            // Detail is returned only for CODFee transactions that the caller may view; any other
            // type, or a wallet the caller cannot see, gets the same "no permission" message.
            if (transaction.TransactionType != TransactionType.CODFee || !await CanViewWallet(transaction.WalletId, userId))
            {
                result.Result = Result.Fail;
                result.Message = "Không có quyền xem chi tiết giao dịch này";
                return result;
            }
            
            // Set before the order loop, so if a later step throws, the Fail result still carries
            // this mapped transaction.
            result.Transaction = transaction.ToItem();
            
            // 2. Lấy thông tin chi tiết các đơn hàng liên quan
            var orders = new List<TransactionOrderItem>();

            // Each row of the transaction-order link becomes one item; amounts on the link record
            // what this transaction moved for the order, while the Order* fields come from the
            // order's own finance record.
            foreach (var transactionOrder in transaction.TransactionOrders)
            {
                // A missing Order or OrderFin gives empty strings, zero amounts,
                // DateTimeOffset.MinValue times and a PayFeeType of SENDER, so the item is always
                // filled in and never throws on null.
                var orderInfo = new TransactionOrderItem
                {
                    TransactionId = transactionOrder.TransactionId,
                    OrderId = transactionOrder.OrderId,
                    OrderCode = transactionOrder.Order?.Code ?? "",
                    PartnerCode = transactionOrder.Order?.PartnerCode ?? "",
                    OrderNote = transactionOrder.Order?.Note ?? "",
                    
                    CodAmount = transactionOrder.CodAmount,
                    SourceFeeAmount = transactionOrder.SourceFeeAmount,
                    DestFeeAmount = transactionOrder.DestFeeAmount,
                    ChargeWeight = transactionOrder.Order?.OrderFin?.ChargeWeight ?? 0,
                    OrderCodAmount = transactionOrder.Order?.OrderFin?.CollectAmount ?? 0,
                    OrderFee = transactionOrder.Order?.OrderFin?.Fee ?? 0,
                    OrderTotalFee = transactionOrder.Order?.OrderFin?.TotalFee ?? 0,
                    PayFeeType = transactionOrder.Order?.OrderFin?.PayFeeType ?? OrderFinEnum.PayFeeType.SENDER,
                    PayFeeTypeName = (transactionOrder.Order?.OrderFin?.PayFeeType ?? OrderFinEnum.PayFeeType.SENDER).GetDescription(),
                    CustomerId = transactionOrder.Order?.CustomerId ?? 0,
                    CustomerName = transactionOrder.Order?.Customer?.FullName ?? "",
                    OrderCreatedTime = transactionOrder.Order?.CreatedTime ?? DateTimeOffset.MinValue,
                    OrderUpdatedTime = transactionOrder.Order?.UpdatedTime ?? DateTimeOffset.MinValue
                };

                // Thông tin người gửi và người nhận từ địa chỉ đơn hàng
                var senderAddress = transactionOrder.Order?.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.SENDER);
                // The first address of each type is used, and any further sender or receiver
                // addresses are ignored.
                var receiverAddress = transactionOrder.Order?.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.RECEIVER);

                // Without a matching address the sender fields keep whatever default
                // TransactionOrderItem gives them.
                if (senderAddress != null)
                {
                    orderInfo.SenderName = senderAddress.Name ?? "";
                    orderInfo.SenderAddress = senderAddress.Address1 ?? "";
                    orderInfo.SenderPhone = senderAddress.PhoneNumber1 ?? "";
                }

                // The receiver fields are handled the same way as the sender fields.
                if (receiverAddress != null)
                {
                    orderInfo.ReceiverName = receiverAddress.Name ?? "";
                    orderInfo.ReceiverAddress = receiverAddress.Address1 ?? "";
                    orderInfo.ReceiverPhone = receiverAddress.PhoneNumber1 ?? "";
                }

                orders.Add(orderInfo);
            }

            // An order list is always set on success; it is empty when the transaction has no
            // linked orders.
            result.Orders = orders;

            // 3. Thông tin ví liên quan
            if (transaction.Wallet != null)
            {
                // Owner is shown by UserName, or "Unknown" when the wallet has no user; type and
                // status use their enum descriptions.
                result.SourceWallet = new WalletInfo
                {
                    Id = transaction.Wallet.Id,
                    OwnerName = transaction.Wallet.User?.UserName ?? "Unknown",
                    WalletType = transaction.Wallet.WalletType.GetDescription(),
                    Balance = transaction.Wallet.Balance,
                    Status = transaction.Wallet.WalletStatus.GetDescription()
                };
            }

            // Filled only when the transaction points to a related wallet, for example the other
            // side of a wallet transfer; otherwise it stays unset.
            if (transaction.RelatedWallet != null)
            {
                result.DestinationWallet = new WalletInfo
                {
                    Id = transaction.RelatedWallet.Id,
                    OwnerName = transaction.RelatedWallet.User?.UserName ?? "Unknown",
                    WalletType = transaction.RelatedWallet.WalletType.GetDescription(),
                    Balance = transaction.RelatedWallet.Balance,
                    Status = transaction.RelatedWallet.WalletStatus.GetDescription()
                };
            }

            // Ok is set only after every step has succeeded.
            result.Result = Result.Ok;
        }
        catch (Exception ex)
        {
            // Any exception, including one from the database query, ends as Fail with the raw
            // exception message.
            result.Result = Result.Fail;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Thống kê giao dịch
    /// 
    /// Cách sử dụng:
    /// Tham số startDate và endDate không bắt buộc
    /// Tham số walletId bắt buộc
    /// </summary>
    public async Task<TransactionStatisticsResult> GetTransactionStatistics(
        int walletId, int userId, DateTimeOffset? startDate = null, DateTimeOffset? endDate = null)
    {
        // On denial or error, the counters and lists keep their defaults.
        var result = new TransactionStatisticsResult();

        try
        {
            // Permission is checked before anything is read, so a wallet that does not exist and a
            // wallet the caller may not see give the same message.
            if (!await CanViewWallet(walletId, userId))
            {
                result.Result = Result.Fail;
                result.Message = "Không có quyền xem ví này";
                return result;
            }

            // Only the wallet's own transactions count; transactions where it is the related
            // wallet are not included.
            var query = _transactionRepository.Query()
                .Where(t => t.WalletId == walletId);

            // Lọc theo ngày nếu có
            if (startDate.HasValue && endDate.HasValue)
            {
                // Both dates are needed; with only one, the whole history of the wallet is used.
                var start = DateTimeHelper.StartOfDay(startDate.Value);
                var end = DateTimeHelper.EndOfDay(endDate.Value);
                query = query.Where(t => t.CreatedTime.HasValue &&
                                       t.CreatedTime.Value >= start &&
                                       t.CreatedTime.Value <= end);
            }

            // Everything is loaded into memory with its order links, so all the statistics below
            // are worked out in memory from this one list.
            var transactions = await query.Include(t => t.TransactionOrders).ToListAsync();

            // 1. Thống kê tổng quan
            result.TotalTransactions = transactions.Count;
            // Income and outcome each sum Amount for one direction; for example, an In of 300,000
            // and an Out of 100,000 give 300,000 and 100,000, not a net figure.
            result.TotalIncome = transactions
                .Where(t => t.TransactionDirection == TransactionDirection.In)
                .Sum(t => t.Amount);
            result.TotalOutcome = transactions
                .Where(t => t.TransactionDirection == TransactionDirection.Out)
                .Sum(t => t.Amount);
            // Cash and transfer totals sum over every transaction, whatever its direction.
            result.TotalCash = transactions.Sum(t => t.CashAmount);
            result.TotalTransfer = transactions.Sum(t => t.TransferAmount);

            // 2. Thống kê theo loại giao dịch với số lượng
            var transactionOrders = transactions.SelectMany(t => t.TransactionOrders ?? new List<TransactionOrder>());

            
            // COD and fee totals add up the per-order amounts on the link rows; a transaction with
            // a null order collection adds nothing.
            result.TotalCod = transactionOrders.Sum(to => to.CodAmount);
            result.TotalSourceFee = transactionOrders.Sum(to => to.SourceFeeAmount);
            result.TotalDestFee = transactionOrders.Sum(to => to.DestFeeAmount);
            
            // One entry per transaction type that actually occurs, labelled by its enum
            // description and ordered with the most frequent type first.
            result.TypeStatistics = transactions
                .GroupBy(t => t.TransactionType)
                .Select(g => new TransactionTypeStatistic
                {
                    TransactionType = g.Key.GetDescription(),
                    Count = g.Count(),
                    TotalAmount = g.Sum(t => t.Amount)
                })
                .OrderByDescending(s => s.Count)
                .ToList();

            // 3. Thống kê theo ngày
            result.DailyStatistics = transactions
                .GroupBy(t => DateOnly.FromDateTime(t.CreatedTime.Value.DateTime))
                .Select(g => new DailyTransactionStatistic
                {
                    Date = g.Key,
                    TransactionCount = g.Count(),
                    TotalIncome = g.Where(t => t.TransactionDirection == TransactionDirection.In)
                        .Sum(t => t.Amount),
                    TotalOutcome = g.Where(t => t.TransactionDirection == TransactionDirection.Out)
                        .Sum(t => t.Amount),
                    EndOfDayBalance = 0
                })
                .OrderByDescending(d => d.Date)
                .Take(7) // Lấy 7 ngày gần nhất
                .ToList();

            // Ok is set only when every statistic above has been computed.
            result.Result = Result.Ok;
        }
        catch (Exception ex)
        {
            // Errors are reported the same way as in GetTransactionDetail.
            result.Result = Result.Fail;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Lịch sử biến động số dư chi tiết
    /// 
    /// Cách sử dụng:
    /// Tham số startDate và endDate không bắt buộc
    /// Tham số walletId bắt buộc
    /// </summary>
    public async Task<WalletBalanceHistoryResult> GetWalletBalanceHistory(int walletId, int userId, DateTimeOffset? startDate = null, DateTimeOffset? endDate = null)
    {
        // On any early return, only Result and Message are meaningful.
        var result = new WalletBalanceHistoryResult();

        try
        {
            // Lấy thông tin ví hiện tại
            var currentWallet = await _walletRepository.Query()
                .Include(w => w.User)
                .FirstOrDefaultAsync(w => w.Id == walletId);

            // Existence is checked before permission here, so a wallet that does not exist gives
            // "not found" even to a caller who could not view it.
            if (currentWallet == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy ví";
                return result;
            }

            // Denied callers get Fail after the wallet lookup, and no transactions are read.
            if (!await CanViewWallet(walletId, userId))
            {
                result.Result = Result.Fail;
                result.Message = "Không có quyền xem ví này";
                return result;
            }

            result.WalletId = walletId;
            // The owner's full name is preferred, then the user name, then "Unknown".
            result.WalletOwnerName = currentWallet.User?.FullName ?? currentWallet.User?.UserName ?? "Unknown";
            result.CurrentBalance = currentWallet.Balance;

            // Lấy giao dịch trong khoảng thời gian
            var query = _transactionRepository.Query()
                .Where(t => t.WalletId == walletId);

            // The range applies only when both dates are given; otherwise every transaction of the
            // wallet is loaded.
            if (startDate.HasValue && endDate.HasValue)
            {
                var start = DateTimeHelper.StartOfDay(startDate.Value);
                var end = DateTimeHelper.EndOfDay(endDate.Value);
                query = query.Where(t => t.CreatedTime.HasValue &&
                                       t.CreatedTime.Value >= start &&
                                       t.CreatedTime.Value <= end);
            }

            // Ascending order matters because the running balance below is built up one
            // transaction at a time in time order.
            query = query.OrderBy(t => t.CreatedTime.Value);

            // The range's transactions are loaded into memory once and used for both the
            // per-transaction and the per-day lists.
            var transactions = await query.ToListAsync();
            
            // 1. TÍNH SỐ DƯ BAN ĐẦU
            
            // Tính ngược lại từ số dư hiện tại
            
            // Tính tổng biến động trong các giao dịch hiện tại
            var totalTransactionChange = transactions.Sum(t =>
                t.TransactionDirection == TransactionDirection.In ? t.Amount : -t.Amount);

            // With a range, movements after the range end are added as well, so that stepping back
            // from the current balance lands just before the range starts.
            if (startDate.HasValue && endDate.HasValue)
            {
                var end = DateTimeHelper.EndOfDay(endDate.Value);
                // This sum is worked out in the database over every later transaction of the
                // wallet, counting In as positive and Out as negative.
                totalTransactionChange += await _transactionRepository.Query()
                    .Where(t => t.WalletId == walletId && t.CreatedTime.HasValue && t.CreatedTime.Value > end)
                    .SumAsync(t => t.TransactionDirection == TransactionDirection.In ? t.Amount : -t.Amount);
            }

            // Số dư ban đầu = Số dư hiện tại - Tổng biến động
            result.InitialBalance = result.CurrentBalance - totalTransactionChange;
            // For example, a current balance of 2,000,000, an in-range net of +200,000 and a later
            // +50,000 give an initial balance of 1,750,000.
            result.FormattedInitialBalance = $"{result.InitialBalance:N0} VND";
            result.FormattedCurrentBalance = $"{result.CurrentBalance:N0} VND";

            // 2. TẠO LỊCH SỬ TỪNG GIAO DỊCH
            decimal runningBalance = result.InitialBalance;
            // One history entry is added per transaction, in ascending time order.
            var transactionHistory = new List<TransactionBalanceHistory>();

            foreach (var transaction in transactions)
            {
                // Updated for every transaction whatever the stored value below, so a stored
                // balance never resets the running figure.
                runningBalance += transaction.TransactionDirection == TransactionDirection.In
                    ? transaction.Amount
                    : -transaction.Amount;

                // Sử dụng BalanceAfterTransaction nếu có, nếu không thì dùng tính toán
                var balanceAfter = transaction.BalanceAfterTransaction != 0
                    ? transaction.BalanceAfterTransaction
                    : runningBalance;

                // Amount is shown with a sign taken from the direction, and its color and icon
                // come from the direction and the type.
                transactionHistory.Add(new TransactionBalanceHistory
                {
                    TransactionId = transaction.Id,
                    Description = transaction.Description,
                    TransactionTypeName = transaction.TransactionType.GetDescription(),
                    TransactionDirectionName = transaction.TransactionDirection.GetDescription(),
                    Amount = transaction.Amount,
                    FormattedAmount = transaction.TransactionDirection == TransactionDirection.In 
                        ? $"+{transaction.Amount:N0} VND" 
                        : $"-{transaction.Amount:N0} VND",
                    BalanceAfterTransaction = balanceAfter,
                    FormattedBalance = $"{balanceAfter:N0} VND",
                    TransactionDate = transaction.CreatedTime.Value,
                    FormattedTransactionDate = transaction.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm"),
                    AmountColor = transaction.TransactionDirection == TransactionDirection.In ? "green" : "red",
                    TransactionIcon = GetTransactionIcon(transaction.TransactionType)
                });
            }

            // Kept in ascending time order, unlike the daily list below.
            result.TransactionBalanceHistory = transactionHistory;

            // 3. THỐNG KÊ THEO NGÀY CHO BIỂU ĐỒ
            var dailyHistory = transactions
                .GroupBy(t => t.CreatedTime.Value.DateTime.Date)
                .Select(g => new DailyBalanceHistory
                {
                    Date = g.Key,
                    FormattedDate = g.Key.ToString("dd/MM/yyyy"),
                    StartOfDayBalance = 0,
                    EndOfDayBalance = 0,
                    DailyChange = g.Sum(t => t.TransactionDirection == TransactionDirection.In
                        ? t.Amount
                        : -t.Amount),
                    FormattedDailyChange = g.Sum(t => t.TransactionDirection == TransactionDirection.In
                        ? t.Amount
                        : -t.Amount) >= 0
                        ? $"+{g.Sum(t => t.TransactionDirection == TransactionDirection.In ? t.Amount : -t.Amount):N0} VND"
                        : $"{g.Sum(t => t.TransactionDirection == TransactionDirection.In ? t.Amount : -t.Amount):N0} VND",
                    ChangeColor = g.Sum(t => t.TransactionDirection == TransactionDirection.In
                        ? t.Amount
                        : -t.Amount) >= 0
                        ? "green"
                        : "red"
                })
                .OrderByDescending(d => d.Date)
                .Take(30) // Lấy 30 ngày gần nhất
                .ToList();

            // Assigned only after the per-transaction history, so a failure in the daily grouping
            // leaves that history set while Result is Fail.
            result.DailyBalanceHistory = dailyHistory;

            // Ok is set only when both histories have been built.
            result.Result = Result.Ok;
        }
        catch (Exception ex)
        {
            // Exceptions are reported as Fail with their message, as in the other methods.
            result.Result = Result.Fail;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Founder and Accountant see every wallet, as in SearchWalletTransactions; anyone else only their own.
    /// </summary>
    private async Task<bool> CanViewWallet(int walletId, int userId)
    {
        // Roles are fetched on every call, so each permission check asks the user service again.
        var roles = await _userService.GetRolesAsync(userId);
        // A Founder or Accountant may view any wallet id, even one that does not exist.
        if (roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase) || r.Equals("Accountant", StringComparison.OrdinalIgnoreCase)))
            return true;
        // Other users need a wallet with this id whose UserId is their own; a wallet that does not
        // exist gives false.
        return await _walletRepository.Query().AnyAsync(w => w.Id == walletId && w.UserId == userId);
    }

    private string GetTransactionIcon(TransactionType transactionType)
    {
        // Each listed transaction type has its own symbol, and any other value, including types
        // added later, gets the generic card symbol.
        return transactionType switch
        {
            TransactionType.COD => "💰",
            TransactionType.Transfer => "💸",
            TransactionType.ShippingFee => "📦",
            TransactionType.CODFee => "🚛",
            TransactionType.CostumeFee => "📊",
            TransactionType.Deposit => "👤",
            TransactionType.WalletTransfer => "🔄",
            _ => "💳"
        };
    }
    #endregion
}

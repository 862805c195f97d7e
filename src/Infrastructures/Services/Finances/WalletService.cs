/*
 * Serves wallet administration: paged, filtered searches over wallets and their transactions,
 * lookups of one wallet by its id or its owner's user id, type-ahead suggestions, and manual
 * balance adjustments. Queries start from the two repositories, are narrowed by whichever optional
 * criteria the search predicate carries, and are then paged through ToSmartTableResultAsync or
 * mapped with ToItem/ToModel. The single-wallet lookups also ask the user service for the caller's
 * roles to set the CanAdjustBalance flag. An adjustment sets the wallet to the requested balance
 * and records the difference as a WalletAdjustment transaction, writing both inside one
 * TransactionScope.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Identity;

using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;

using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public class WalletService : IWalletService
    {
        /// <summary>
        /// Wallet reads and the balance update go through this repository, while the adjustment
        /// record goes through the transaction repository.
        /// </summary>
        private readonly IRepository<Wallet> _walletRepository;
        private readonly IRepository<Transaction> _transactionRepository;
        /// <summary>
        /// Used only to fetch the caller's role names for the CanAdjustBalance flag.
        /// </summary>
        private readonly IUserService _userService;

        public WalletService(
            IRepository<Wallet> walletRepository,
            IRepository<Transaction> transactionRepository,
            IUserService userService)
        {
            _walletRepository = walletRepository;
            _transactionRepository = transactionRepository;
            _userService = userService;
        }

        /// <summary>
        /// Each criterion present on the predicate adds one more Where, so all supplied filters
        /// must match together; a null predicate pages over every wallet.
        /// </summary>
        public async Task<SmartTableResult<WalletItem>> Search(SmartTableParam param)
        {
            var query = _walletRepository.Query();

            if (param.Search.PredicateObject is not null)
            {
                var searchParam = param.Search.PredicateObject;
                if (searchParam.Keyword != null)
                {
                    string keyword = searchParam.Keyword;
                    keyword = keyword.Trim().ToLower();
                    // Both sides are lowercased so the match ignores case, and a keyword may hit
                    // the full name, the phone number or the user name; empty phone numbers and
                    // user names are skipped.
                    query = query.Where(x =>
                        x.User.FullName.ToLower().Contains(keyword) ||
                        (!string.IsNullOrEmpty(x.User.PhoneNumber) && x.User.PhoneNumber.ToLower().Contains(keyword)) ||
                        (!string.IsNullOrEmpty(x.User.UserName) && x.User.UserName.ToLower().Contains(keyword)));
                }
                // The date filter applies only when both bounds are given; one bound alone is
                // ignored. Widening start to its day's start and end to its day's end makes equal
                // dates cover that whole day.
                if (searchParam.CreatedStart != null && searchParam.CreatedEnd != null)
                {
                    DateTimeOffset startDate = searchParam.CreatedStart;
                    DateTimeOffset endDate = searchParam.CreatedEnd;

                    DateTimeOffset startParam = startDate.StartOfDay();
                    DateTimeOffset endParam = endDate.EndOfDay();

                    query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }

                if (searchParam.Status != null)
                {
                    WalletStatus status = searchParam.Status;
                    query = query.Where(x => x.WalletStatus == status);
                }

                if (searchParam.WalletType != null)
                {
                    WalletType type = searchParam.WalletType;
                    query = query.Where(x => x.WalletType == type);
                }
            }
            // Any sort the caller sent is replaced, so results are always in ascending Id order.
            param.Sort = new Sort { Predicate = "Id", Reverse = false };
            var result = await query
                .Include(w => w.User)
                .ToSmartTableResultAsync(param, x => x.ToItem());

            return result;
        }

        /// <summary>
        /// Returns an empty WalletDetailModel, rather than null, for a non-positive id or an
        /// unknown wallet, so callers see default values in those cases.
        /// </summary>
        public async Task<WalletDetailModel> GetById(int id, int currentUserId)
        {
            var result = new WalletDetailModel();

            if (id <= 0) return result;

            var wallet = await _walletRepository.Query()
                .Include(w => w.User)
                .FirstOrDefaultAsync(c => c.Id == id);

            if (wallet == null || wallet.Id <= 0) return result;

            result = wallet.ToModel();

            // With no positive caller id, CanAdjustBalance keeps its default; otherwise it is true
            // only when one of the caller's roles is "Founder", compared without regard to case.
            if (currentUserId > 0)
            {
                var listRole = await _userService.GetRolesAsync(currentUserId);

                result.CanAdjustBalance = listRole.Any(r =>
                    r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
            }

            return result;
        }

        /// <summary>
        /// Works like GetById but matches on the owning user's id and takes the first wallet found
        /// for that user.
        /// </summary>
        public async Task<WalletDetailModel> GetWalletByUserId(int userId, int currentUserId)
        {
            var result = new WalletDetailModel();

            if (userId <= 0) return result;

            var wallet = await _walletRepository.Query()
                .Include(w => w.User)
                .FirstOrDefaultAsync(c => c.UserId == userId);

            if (wallet == null || wallet.Id <= 0) return result;

            result = wallet.ToModel();

            if (currentUserId > 0)
            {
                var listRole = await _userService.GetRolesAsync(currentUserId);

                result.CanAdjustBalance = listRole.Any(r =>
                    r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
            }
            return result;
        }

        /// <summary>
        /// Transactions are listed for one wallet at a time.
        /// </summary>
        public async Task<SmartTableResult<TransactionItem>> SearchTransactions(SmartTableParam param)
        {
            var query = _transactionRepository.Query();

            if (param.Search.PredicateObject is not null)
            {
                var searchParam = param.Search.PredicateObject;
                // A missing or non-positive WalletId ends the search with an empty result instead
                // of listing transactions across wallets. When the predicate itself is null this
                // check is not reached and no wallet filter is added.
                if (searchParam.WalletId != null && searchParam.WalletId > 0)
                {
                    int walletId = searchParam.WalletId;
                    query = query.Where(x => x.WalletId == walletId);
                }
                else
                {
                    return new SmartTableResult<TransactionItem>();
                }
                if (searchParam.CreatedStart != null && searchParam.CreatedEnd != null)
                {
                    DateTimeOffset startDate = searchParam.CreatedStart;
                    DateTimeOffset endDate = searchParam.CreatedEnd;

                    DateTimeOffset startParam = startDate.StartOfDay();
                    DateTimeOffset endParam = endDate.EndOfDay();

                    query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }

                if (searchParam.TransactionType != null)
                {
                    TransactionType type = searchParam.TransactionType;
                    query = query.Where(x => x.TransactionType == type);
                }
            }
            // The caller's sort is replaced so the newest transactions come first.
            param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };
            var result = await query
                .ToSmartTableResultAsync(param, x => x.ToItem());

            return result;
        }

        /// <summary>
        /// Sets a wallet to an exact desired balance rather than applying a delta. Missing or
        /// inactive wallets, and any thrown exception, are reported through the result object
        /// instead of being thrown to the caller.
        /// </summary>
        public async Task<BalanceAdjustmentResult> BalanceAdjustment(
            int walletId, BalanceAdjustmentModel model)
        {
            var result = new BalanceAdjustmentResult();

            try
            {
                var wallet = await _walletRepository.Query()
                            .Include(w => w.User)
                            .FirstOrDefaultAsync(w => w.Id == walletId);
                if (wallet == null)
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy ví";
                    return result;
                }

                if (wallet.WalletStatus != WalletStatus.Active)
                {
                    result.Result = Result.Error;
                    result.Message = "Ví không ở trạng thái hoạt động";
                    return result;
                }

                decimal currentBalance = wallet.Balance;
                decimal desiredBalance = model.DesiredBalance;
                // Example: a current balance of 500,000 and a desired balance of 350,000 give a
                // difference of -150,000.
                decimal difference = desiredBalance - currentBalance;

                // An unchanged balance counts as success, and no transaction is written.
                if (difference == 0)
                {
                    result.Result = Result.Success;
                    result.Message = "Số dư hiện tại đã khớp với số dư mong muốn";
                    result.OldBalance = currentBalance;
                    result.NewBalance = currentBalance;
                    result.AdjustmentAmount = decimal.Zero;
                    return result;
                }

                // A positive difference is money received and a negative one is money used; with
                // -150,000 the direction is Used.
                var transactionDirection = difference > 0
                    ? TransactionDirection.Received
                    : TransactionDirection.Used;

                // The stored amount is the magnitude, 150,000, while the direction carries the
                // sign.
                decimal adjustmentAmount = Math.Abs(difference);

                // The whole adjustment is booked as a transfer with a cash portion of zero, and
                // BalanceAfterTransaction records the desired balance so the entry shows the
                // resulting balance.
                var transaction = new Transaction
                {
                    Id = Guid.NewGuid(),
                    WalletId = walletId,
                    Amount = adjustmentAmount,
                    TransactionType = TransactionType.WalletAdjustment,
                    TransactionDirection = transactionDirection,
                    Description = $"Điều chỉnh số dư ví: {model.Reason}",
                    Note = $"Số dư cũ: {currentBalance:N0} VND, Số dư mới: {desiredBalance:N0} VND. Lý do: {model.Reason}",
                    CashAmount = 0,
                    TransferAmount = adjustmentAmount,
                    TransactionDate = DateTimeOffset.Now,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    UpdatedTime = DateTimeOffset.Now,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName,
                    BalanceAfterTransaction = desiredBalance
                };

                // The wallet is updated before the transaction is inserted, both in one scope. If
                // the insert throws, the catch block reports Exception and the balance change is
                // rolled back with it.
                wallet.Balance = desiredBalance;
                wallet.UpdatedTime = DateTimeOffset.Now;
                wallet.UpdatedBy = model.UpdatedBy;
                wallet.UpdatedByUserName = model.UpdatedByUserName;

                // Async flow is enabled so the ambient scope follows the awaited calls; without
                // scope.Complete the scope ends uncommitted when it is disposed.
                using (var scope = new System.Transactions.TransactionScope(
                           System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                {
                    await _walletRepository.UpdateAsync(wallet);
                    await _transactionRepository.InsertAsync(transaction);
                    scope.Complete();
                }

                result.Result = Result.Success;
                result.Message = $"Điều chỉnh số dư thành công. " +
                                 $"{(difference > 0 ? "Cộng" : "Trừ")} {adjustmentAmount:N0} VND";
                result.OldBalance = currentBalance;
                result.NewBalance = desiredBalance;
                // Unlike the transaction's Amount, the result's AdjustmentAmount keeps the sign,
                // so the example reports -150,000.
                result.AdjustmentAmount = difference;
                result.TransactionId = transaction.Id;
                result.TransactionDirection = transactionDirection.GetDescription();
            }
            catch (Exception ex)
            {
                // The exception text is appended to the message returned to the caller.
                result.Result = Result.Exception;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns at most 20 wallets in Id order for type-ahead lists.
        /// </summary>
        public async Task<List<WalletItem>> GetSuggestions(string keyword)
        {
            var query = _walletRepository.Query();

            // A null or empty keyword applies no filter, so the first 20 wallets come back. A
            // keyword of only spaces trims to an empty string, which every name contains.
            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Trim().ToLower();
                query = query.Where(x =>
                    x.User.FullName.ToLower().Contains(keyword) ||
                    (!string.IsNullOrEmpty(x.User.PhoneNumber) && x.User.PhoneNumber.ToLower().Contains(keyword)) ||
                    (!string.IsNullOrEmpty(x.User.UserName) && x.User.UserName.ToLower().Contains(keyword)));
            }

            List<Wallet> items = await query
                .Include(w => w.User)
                .OrderBy(x => x.Id)
                .Take(20)
                .ToListAsync();

            return items.Select(x => x.ToItem()).ToList();
        }
    }
}

/*
 * Tracks two per-user money balances kept on UserPreference: the responsibility deposit paid and
 * the salary advance owed. Every balance change is mirrored as a Transaction on the user's
 * personal wallet. The two Create methods only validate a request and insert a Pending Expense
 * tagged with DepositUserId; they change no balance. The Record methods take an income, expense or
 * payroll id, adjust the UserPreference first and then call ApplyWalletTransactionAsync, which
 * finds or creates the wallet, moves its balance and logs the entry. GetHistoryAsync and
 * SearchAsync read back only transactions whose type is in DepositTransactionTypes, and
 * GetBalanceAsync returns the stored balances with zero defaults.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public class DepositService : IDepositService
    {
        private readonly IRepository<Wallet> _walletRepo;
        private readonly IRepository<Transaction> _transactionRepo;
        private readonly IRepository<UserPreference> _userPrefRepo;
        private readonly IRepository<Expense> _expenseRepo;
        private readonly IRepository<ExpenseCategory> _expenseCategoryRepo;
        /// <summary>
        /// Used only to look up the target employee by id, for existence checks and for the name
        /// and user name written into expense descriptions.
        /// </summary>
        private readonly IUserRepository<User> _userRepo;
        /// <summary>
        /// Supplies the configured expense category ids that GetExpenseCategoryAsync reads by key.
        /// </summary>
        private readonly IAppConfigService _appConfigService;

        /// <summary>
        /// Filter set shared by GetHistoryAsync and SearchAsync, so a wallet's unrelated
        /// transactions stay out of these views. Of these seven types, this class itself writes
        /// only the last five.
        /// </summary>
        private static readonly TransactionType[] DepositTransactionTypes =
        [
            TransactionType.CreateSalaryAdvance,
            TransactionType.CreateRefund,
            TransactionType.DepositReceived,
            TransactionType.RefundPaid,
            TransactionType.AdvancePaid,
            TransactionType.PayrollDeposit,
            TransactionType.PayrollAdvanceSettle
        ];

        public DepositService(
            IRepository<Wallet> walletRepo,
            IRepository<Transaction> transactionRepo,
            IRepository<UserPreference> userPrefRepo,
            IRepository<Expense> expenseRepo,
            IRepository<ExpenseCategory> expenseCategoryRepo,
            IUserRepository<User> userRepo,
            IAppConfigService appConfigService)
        {
            _walletRepo = walletRepo;
            _transactionRepo = transactionRepo;
            _userPrefRepo = userPrefRepo;
            _expenseRepo = expenseRepo;
            _expenseCategoryRepo = expenseCategoryRepo;
            _userRepo = userRepo;
            _appConfigService = appConfigService;
        }

        /// <summary>Tạo phiếu chi tạm ứng cho lái xe. Sẽ cập nhật SalaryAdvance khi phiếu được duyệt.</summary>
        public async Task<BaseResult> CreateSalaryAdvanceAsync(int targetUserId, decimal amount, string note, CurrentUser currentUser)
        {
            // Zero and negative amounts are rejected before any database lookup.
            if (amount <= 0)
                return new BaseResult { Result = Result.NotSuccess, Message = "Số tiền phải lớn hơn 0" };

            var user = await _userRepo.Query().FirstOrDefaultAsync(u => u.Id == targetUserId);
            if (user == null)
                return new BaseResult { Result = Result.NotSuccess, Message = "Không tìm thấy nhân viên" };

            // A missing or invalid category configuration stops the request with the helper's
            // message, and no expense row is created.
            var (category, catError) = await GetExpenseCategoryAsync("Expense.SalaryAdvanceCategoryId", "tạm ứng lương");
            if (category == null) return new BaseResult { Result = Result.NotSuccess, Message = catError };

            // Only a Pending expense is inserted here; SalaryAdvance and the wallet are changed
            // later by RecordAdvancePaidAsync.
            await InsertPendingExpenseAsync(category, targetUserId, amount,
                $"Tạm ứng lương - {user.FullName} ({user.UserName})", note, currentUser);

            return new BaseResult
            {
                Result = Result.Success,
                Message = $"Đã tạo phiếu tạm ứng {amount:N0} đ cho {user.FullName}. Số dư tạm ứng sẽ cập nhật khi kế toán chi tiền."
            };
        }

        /// <summary>Tạo phiếu chi hoàn cọc. Sẽ giảm ResponsibilityDepositPaid khi phiếu được duyệt.</summary>
        public async Task<BaseResult> CreateRefundAsync(int targetUserId, decimal amount, string note, CurrentUser currentUser)
        {
            if (amount <= 0)
                return new BaseResult { Result = Result.NotSuccess, Message = "Số tiền phải lớn hơn 0" };

            var user = await _userRepo.Query().FirstOrDefaultAsync(u => u.Id == targetUserId);
            if (user == null)
                return new BaseResult { Result = Result.NotSuccess, Message = "Không tìm thấy nhân viên" };

            // With no preference row, paid falls back to 0, so any positive refund is rejected by
            // the check below.
            var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == targetUserId);
            var paid = pref?.ResponsibilityDepositPaid ?? 0m;
            // This check is repeated below with pending refunds included; this one reports just
            // the paid total when the request alone exceeds it.
            if (amount > paid)
                return new BaseResult { Result = Result.NotSuccess, Message = $"Số tiền hoàn vượt quá cọc đã đóng ({paid:N0} đ)" };

            var (refundCategory, catError) = await GetExpenseCategoryAsync("Expense.DepositRefundCategoryId", "hoàn cọc trách nhiệm");
            if (refundCategory == null) return new BaseResult { Result = Result.NotSuccess, Message = catError };

            // Sums refund expenses for this user that are still Pending or Approved, so several
            // open requests cannot together exceed the deposit. Expenses in any other status are
            // not counted. The nullable cast lets SumAsync return null instead of failing when no
            // row matches.
            var pendingRefund = await _expenseRepo.Query()
                .Where(e => e.DepositUserId == targetUserId
                    && e.ExpenseCategoryId == refundCategory.Id
                    && (e.Status == ExpenseStatus.Pending || e.Status == ExpenseStatus.Approved))
                .SumAsync(e => (decimal?)e.Amount);

            var pendingRefundTotal = pendingRefund ?? 0m;
            // Example: paid 5,000,000, open refunds 3,000,000, request 2,500,000 gives 5,500,000,
            // which is over 5,000,000, so the request is rejected and the message gives 2,000,000
            // as the most that can still be refunded.
            if (amount + pendingRefundTotal > paid)
                return new BaseResult { Result = Result.NotSuccess, Message = $"Đã có {pendingRefundTotal:N0} đ hoàn cọc đang chờ xử lý. Cọc đã đóng {paid:N0} đ, tối đa hoàn thêm: {paid - pendingRefundTotal:N0} đ" };

            await InsertPendingExpenseAsync(refundCategory, targetUserId, amount,
                $"Hoàn cọc trách nhiệm - {user.FullName} ({user.UserName})", note, currentUser);

            return new BaseResult
            {
                Result = Result.Success,
                Message = $"Đã tạo phiếu hoàn cọc {amount:N0} đ cho {user.FullName}. Số dư cọc sẽ cập nhật khi kế toán chi tiền."
            };
        }

        /// <summary>Ghi nhận nộp cọc khi phiếu thu DepositReceived được duyệt.</summary>
        public async Task<BaseResult> RecordDepositReceivedAsync(int userId, decimal amount, Guid incomeId, CurrentUser currentUser)
        {
            // All three Record methods that return a BaseResult require an existing preference
            // row. On failure they return before the wallet is touched, so no transaction is
            // logged.
            if (amount <= 0) return new BaseResult { Result = Result.NotSuccess, Message = "Số tiền phải lớn hơn 0" };

            var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == userId);
            if (pref == null)
                return new BaseResult { Result = Result.NotSuccess, Message = "Không tìm thấy UserPreference của lái xe nộp cọc" };

            // LastPaymentTime is stamped only when deposit money comes in, here and in
            // RecordPayrollDepositAsync, and not for refunds or advances.
            pref.ResponsibilityDepositPaid += amount;
            pref.LastPaymentTime = DateTimeOffset.UtcNow;
            await _userPrefRepo.UpdateAsync(pref);

            // The income id is kept only as text in the transaction note.
            await ApplyWalletTransactionAsync(userId, amount, TransactionType.DepositReceived, TransactionDirection.Income,
                $"Nộp cọc trách nhiệm: {amount:N0} đ", $"IncomeId: {incomeId}", currentUser);

            return new BaseResult { Result = Result.Success };
        }

        /// <summary>Ghi nhận hoàn cọc khi phiếu chi RefundPaid được duyệt.</summary>
        public async Task<BaseResult> RecordRefundPaidAsync(int userId, decimal amount, Guid expenseId, CurrentUser currentUser)
        {
            if (amount <= 0) return new BaseResult { Result = Result.NotSuccess, Message = "Số tiền phải lớn hơn 0" };

            var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == userId);
            if (pref == null)
                return new BaseResult { Result = Result.NotSuccess, Message = "Không tìm thấy UserPreference của lái xe" };

            // Refunding more than the current deposit is refused, so this path never drives
            // ResponsibilityDepositPaid below zero. The pending-refund limit in CreateRefundAsync
            // is not checked again here.
            if (amount > pref.ResponsibilityDepositPaid)
                return new BaseResult { Result = Result.NotSuccess, Message = $"Cọc hiện tại ({pref.ResponsibilityDepositPaid:N0} đ) không đủ để hoàn {amount:N0} đ" };

            pref.ResponsibilityDepositPaid -= amount;
            await _userPrefRepo.UpdateAsync(pref);

            await ApplyWalletTransactionAsync(userId, amount, TransactionType.RefundPaid, TransactionDirection.Expense,
                $"Hoàn cọc trách nhiệm: {amount:N0} đ", $"ExpenseId: {expenseId}", currentUser);

            return new BaseResult { Result = Result.Success };
        }

        /// <summary>Ghi nhận chi tạm ứng lương khi phiếu CreateSalaryAdvance được duyệt.</summary>
        public async Task<BaseResult> RecordAdvancePaidAsync(int userId, decimal amount, Guid expenseId, CurrentUser currentUser)
        {
            if (amount <= 0) return new BaseResult { Result = Result.NotSuccess, Message = "Số tiền phải lớn hơn 0" };

            var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == userId);
            if (pref == null)
                return new BaseResult { Result = Result.NotSuccess, Message = "Không tìm thấy UserPreference của nhân viên" };

            // SalaryAdvance grows by the full amount with no upper limit; it is reduced later by
            // RecordPayrollAdvanceSettleAsync.
            pref.SalaryAdvance += amount;
            await _userPrefRepo.UpdateAsync(pref);

            // Paying out an advance is logged as an Expense, so the personal wallet balance goes
            // down by the amount.
            await ApplyWalletTransactionAsync(userId, amount, TransactionType.AdvancePaid, TransactionDirection.Expense,
                $"Tạm ứng lương: {amount:N0} đ", $"ExpenseId: {expenseId}", currentUser);

            return new BaseResult { Result = Result.Success };
        }

        /// <summary>Ghi nhận trích cọc từ lương.</summary>
        public async Task RecordPayrollDepositAsync(int userId, decimal amount, Guid payrollId, CurrentUser currentUser)
        {
            // Payroll methods return no result: a non-positive amount is skipped silently.
            if (amount <= 0) return;

            var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == userId);
            // Unlike the Record methods above, a missing preference row does not stop the call;
            // the wallet transaction below is still written.
            if (pref != null)
            {
                pref.ResponsibilityDepositPaid += amount;
                pref.LastPaymentTime = DateTimeOffset.UtcNow;
                await _userPrefRepo.UpdateAsync(pref);
            }

            await ApplyWalletTransactionAsync(userId, amount, TransactionType.PayrollDeposit, TransactionDirection.Income,
                $"Trừ cọc trách nhiệm từ lương: {amount:N0} đ", $"PayrollId: {payrollId}", currentUser);
        }

        /// <summary>Ghi nhận cấn trừ tạm ứng vào lương.</summary>
        public async Task RecordPayrollAdvanceSettleAsync(int userId, decimal amount, Guid payrollId, CurrentUser currentUser)
        {
            if (amount <= 0) return;

            var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == userId);
            if (pref != null)
            {
                // The balance is clamped at zero. Example: advance 1,000,000, settle 1,500,000
                // gives -500,000, stored as 0, while the wallet still logs the full 1,500,000.
                pref.SalaryAdvance -= amount;
                if (pref.SalaryAdvance < 0) pref.SalaryAdvance = 0;
                await _userPrefRepo.UpdateAsync(pref);
            }

            // Settling an advance is logged as Income, the opposite direction of AdvancePaid, so
            // settled advances raise the wallet balance back.
            await ApplyWalletTransactionAsync(userId, amount, TransactionType.PayrollAdvanceSettle, TransactionDirection.Income,
                $"Trừ tạm ứng từ lương: {amount:N0} đ", $"PayrollId: {payrollId}", currentUser);
        }

        /// <summary>Hoàn tác PayrollDeposit + PayrollAdvanceSettle khi sửa lại phiếu lương đã Pay.</summary>
        public async Task RevertPayrollAsync(int userId, decimal depositAmount, decimal advanceAmount, Guid payrollId, CurrentUser currentUser)
        {
            // Each part is reverted on its own; the call returns early only when neither amount is
            // positive.
            if (depositAmount <= 0 && advanceAmount <= 0) return;

            var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == userId);
            if (pref != null)
            {
                if (depositAmount > 0)
                {
                    // Undoes RecordPayrollDepositAsync, clamped at zero. Example: paid 300,000,
                    // revert 500,000 gives 0.
                    pref.ResponsibilityDepositPaid -= depositAmount;
                    if (pref.ResponsibilityDepositPaid < 0) pref.ResponsibilityDepositPaid = 0;
                }
                if (advanceAmount > 0)
                {
                    // Restores the advance with no clamp. Advance that was cut off by the zero
                    // clamp during settlement comes back here in full.
                    pref.SalaryAdvance += advanceAmount;
                }
                await _userPrefRepo.UpdateAsync(pref);
            }

            // Reversals reuse the original transaction type with the Expense direction, so history
            // shows both the original and its reversal instead of deleting either.
            if (depositAmount > 0)
                await ApplyWalletTransactionAsync(userId, depositAmount, TransactionType.PayrollDeposit, TransactionDirection.Expense,
                    $"Hoàn tác trừ cọc từ lương (sửa phiếu): {depositAmount:N0} đ", $"PayrollId: {payrollId}", currentUser);

            if (advanceAmount > 0)
                await ApplyWalletTransactionAsync(userId, advanceAmount, TransactionType.PayrollAdvanceSettle, TransactionDirection.Expense,
                    $"Hoàn tác cấn trừ tạm ứng (sửa phiếu): {advanceAmount:N0} đ", $"PayrollId: {payrollId}", currentUser);
        }

        public async Task<List<TransactionItem>> GetHistoryAsync(int userId)
        {
            // A user with no personal wallet has no history, and none is created here.
            var wallet = await _walletRepo.Query().FirstOrDefaultAsync(w => w.UserId == userId && w.WalletType == WalletType.Personal);
            if (wallet == null) return [];

            // Only the 100 newest matching transactions are returned, with no paging.
            var transactions = await _transactionRepo.Query()
                .Where(t => t.WalletId == wallet.Id && DepositTransactionTypes.Contains(t.TransactionType))
                .OrderByDescending(t => t.CreatedTime)
                .Take(100)
                .ToListAsync();

            return transactions.Select(t => t.ToItem()).ToList();
        }

        public async Task<SmartTableResult<TransactionItem>> SearchAsync(SmartTableParam param)
        {
            // Eager-loads each transaction's wallet and that wallet's user with the results; the
            // filters below also read both.
            var query = _transactionRepo.Query()
                .Include(t => t.Wallet).ThenInclude(w => w.User)
                .Where(t => DepositTransactionTypes.Contains(t.TransactionType));

            if (param.Search?.PredicateObject != null)
            {
                var obj = param.Search.PredicateObject;
                // PredicateObject members are dynamic, so each filter casts or converts them; a
                // user id of zero or less means no user filter.
                if (obj.UserId != null && (int)obj.UserId > 0)
                {
                    int userId = obj.UserId;
                    query = query.Where(t => t.Wallet.UserId == userId);
                }
                if (obj.Keyword != null)
                {
                    // Both the keyword and the stored names are lowercased, so the match ignores
                    // case and runs against full name or user name.
                    var keyword = ((string)obj.Keyword).Trim().ToLower();
                    query = query.Where(t => t.Wallet.User.FullName.ToLower().Contains(keyword) || t.Wallet.User.UserName.ToLower().Contains(keyword));
                }
                if (obj.TransactionType != null)
                {
                    TransactionType type = obj.TransactionType;
                    query = query.Where(t => t.TransactionType == type);
                }
                // The date range applies only when both ends are given, and both bounds are
                // inclusive.
                if (obj.CreatedStart != null && obj.CreatedEnd != null)
                {
                    var start = DateTimeHelper.StartOfDay((DateTimeOffset)obj.CreatedStart);
                    var end = DateTimeHelper.EndOfDay((DateTimeOffset)obj.CreatedEnd);
                    query = query.Where(t => t.CreatedTime >= start && t.CreatedTime <= end);
                }
            }

            // Newest first is the default only when the caller sends no sort; a caller-supplied
            // sort is kept.
            param.Sort ??= new Sort { Predicate = nameof(Transaction.CreatedTime), Reverse = true };
            return await query.ToSmartTableResultAsync(param, t => t.ToItem());
        }

        /// <summary>
        /// Returns an anonymous object with four numeric fields; a user with no preference row gets
        /// all zeros and no error.
        /// </summary>
        public async Task<object> GetBalanceAsync(int userId)
        {
            var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == userId);
            return new
            {
                Limit = pref?.ResponsibilityDepositLimit ?? 0m,
                Paid = pref?.ResponsibilityDepositPaid ?? 0m,
                Monthly = pref?.ResponsibilityDepositMonthly ?? 0m,
                SalaryAdvance = pref?.SalaryAdvance ?? 0m
            };
        }

        /// <summary>
        /// Returns the category or an error text. Success gives a null-free category and an empty
        /// error, so callers test the category for null. It fails when the config value is missing,
        /// not an integer, zero or negative, or names no existing category.
        /// </summary>
        private async Task<(ExpenseCategory? Category, string Error)> GetExpenseCategoryAsync(string configKey, string label)
        {
            var value = await _appConfigService.GetConfigValueAsync(configKey);
            if (!int.TryParse(value, out var categoryId) || categoryId <= 0)
                return (null, $"Chưa cấu hình danh mục chi {label} (AppConfig '{configKey}'). Vui lòng liên hệ quản trị.");

            var category = await _expenseCategoryRepo.Query().FirstOrDefaultAsync(c => c.Id == categoryId);
            if (category == null)
                return (null, $"Danh mục chi {label} (Id={categoryId}) không tồn tại. Vui lòng kiểm tra AppConfig '{configKey}'.");

            return (category, string.Empty);
        }

        private async Task InsertPendingExpenseAsync(
            ExpenseCategory category,
            int targetUserId,
            decimal amount,
            string description,
            string note,
            CurrentUser currentUser)
        {
            // DepositUserId ties the expense to the employee and is the field CreateRefundAsync
            // sums on. ApprovedBy is copied from the category, and a null note is stored as an
            // empty string.
            var expense = new Expense
            {
                Id = Guid.NewGuid(),
                Description = description,
                Note = note ?? string.Empty,
                Amount = amount,
                ExpenseCategoryId = category.Id,
                Status = ExpenseStatus.Pending,
                PaymentMethod = ExpensePaymentMethod.Cash,
                ApprovedBy = category.ApprovedBy,
                DepositUserId = targetUserId,
                CreatedTime = DateTimeOffset.UtcNow,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                UpdatedTime = DateTimeOffset.UtcNow,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName
            };

            await _expenseRepo.InsertAsync(expense);
        }

        private async Task ApplyWalletTransactionAsync(
            int userId,
            decimal amount,
            TransactionType type,
            TransactionDirection direction,
            string description,
            string note,
            CurrentUser currentUser)
        {
            // A wallet is created on first use, so every Record call can log even for a user who
            // never had one.
            var wallet = await GetOrCreatePersonalWalletAsync(userId, currentUser);
            // Amount stays positive on the transaction and the direction carries the sign.
            // Example: balance 2,000,000 with an Expense of 500,000 gives 1,500,000.
            var balanceChange = direction == TransactionDirection.Income ? amount : -amount;
            wallet.Balance += balanceChange;
            wallet.UpdatedTime = DateTimeOffset.UtcNow;
            wallet.UpdatedBy = currentUser.UserId;
            wallet.UpdatedByUserName = currentUser.UserName;
            // The wallet is updated before the transaction is built, so BalanceAfterTransaction
            // below holds the new balance.
            await _walletRepo.UpdateAsync(wallet);

            // The whole amount is recorded as cash with zero transfer, and FromUserId is the
            // wallet owner.
            var transaction = new Transaction
            {
                Id = Guid.NewGuid(),
                WalletId = wallet.Id,
                Amount = amount,
                CashAmount = amount,
                TransferAmount = 0,
                TransactionType = type,
                TransactionDirection = direction,
                TransactionDate = DateTimeOffset.UtcNow,
                Description = description,
                Note = note ?? string.Empty,
                BalanceAfterTransaction = wallet.Balance,
                FromUserId = wallet.UserId,
                CreatedTime = DateTimeOffset.UtcNow,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                UpdatedTime = DateTimeOffset.UtcNow,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName
            };
            await _transactionRepo.InsertAsync(transaction);
        }

        private async Task<Wallet> GetOrCreatePersonalWalletAsync(int userId, CurrentUser currentUser)
        {
            // Looks up the same personal wallet that GetHistoryAsync reads, matched on user id and
            // WalletType.Personal.
            var wallet = await _walletRepo.Query()
                .FirstOrDefaultAsync(w => w.UserId == userId && w.WalletType == WalletType.Personal);
            if (wallet == null)
            {
                // A new wallet starts Active with a zero balance and the current user in its audit
                // fields.
                wallet = new Wallet
                {
                    UserId = userId,
                    WalletType = WalletType.Personal,
                    Balance = 0m,
                    WalletStatus = WalletStatus.Active,
                    CreatedTime = DateTimeOffset.UtcNow,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    UpdatedTime = DateTimeOffset.UtcNow,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };
                await _walletRepo.InsertAsync(wallet);
            }
            return wallet;
        }
    }
}

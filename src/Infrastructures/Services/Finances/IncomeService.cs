/*
 * Manages income records as they move from Pending to Approved or Rejected, and from Approved to
 * PaidToUser, using repositories for incomes, categories, users, wallets, transactions, media and
 * user preferences. Search and GetById first limit rows by role through ApplyViewPermissionsFilter
 * or HasViewPermission, then fill per-item action flags with CalculatePermissions so callers know
 * which actions are open. Each write checks existence, status and permission, in an order that
 * differs a little per method, and reports every failure as a BaseResult instead of throwing.
 * MarkAsReceived is the only step that moves money: in one database transaction it claims the
 * income, credits the caller's wallet, records a Transaction and, for the configured deposit
 * category, records the deposit through IDepositService. SubmitDeposit creates a Pending income in
 * that same configured category, so deposits go through the same approval and payout path.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Holds no state beyond the injected services, and every public method reloads the income it
    /// acts on instead of trusting caller data, so status checks always use stored values.
    /// </summary>
    public class IncomeService : IIncomeService
    {
        private readonly IRepository<Income> _incomeRepository;
        private readonly IRepository<IncomeCategory> _incomeCategoryRepository;
        private readonly IUserRepository<User> _userRepository;
        /// <summary>
        /// Besides wallet reads and writes, this repository opens the database transaction that
        /// wraps the payout in MarkAsReceived.
        /// </summary>
        private readonly IRepository<Wallet> _walletRepository;
        private readonly IRepository<Transaction> _transactionRepository;
        private readonly IPermissionService _permissionService;
        private readonly IAppConfigService _appConfigService;
        /// <summary>
        /// Read only by SubmitDeposit, for the per-user deposit limit and the amount already paid.
        /// </summary>
        private readonly IRepository<UserPreference> _userPrefRepository;
        private readonly IUserTrackService _userTrackService;
        private readonly IUnifiedMediaService _unifiedMediaService;
        private readonly IRepository<Media> _mediaRepository;
        /// <summary>
        /// Called only from MarkAsReceived, and only for incomes in the configured deposit
        /// category.
        /// </summary>
        private readonly IDepositService _depositService;

        /// <summary>
        /// Only stores the injected services; nothing is checked or loaded here.
        /// </summary>
        public IncomeService(
            IRepository<Income> incomeRepository,
            IRepository<IncomeCategory> incomeCategoryRepository,
            IUserRepository<User> userRepository,
            IRepository<Wallet> walletRepository,
            IRepository<Transaction> transactionRepository,
            IPermissionService permissionService,
            IAppConfigService appConfigService,
            IRepository<UserPreference> userPrefRepository,
            IUserTrackService userTrackService,
            IUnifiedMediaService unifiedMediaService,
            IRepository<Media> mediaRepository,
            IDepositService depositService)
        {
            _incomeRepository = incomeRepository;
            _incomeCategoryRepository = incomeCategoryRepository;
            _userRepository = userRepository;
            _walletRepository = walletRepository;
            _transactionRepository = transactionRepository;
            _permissionService = permissionService;
            _appConfigService = appConfigService;
            _userPrefRepository = userPrefRepository;
            _userTrackService = userTrackService;
            _unifiedMediaService = unifiedMediaService;
            _mediaRepository = mediaRepository;
            _depositService = depositService;
        }

        #region Public Methods

        /// <summary>
        /// Builds a filtered, role-scoped query, pages it with ToSmartTableResultAsync, then adds
        /// approver names and action flags to the returned page only.
        /// </summary>
        public async Task<SmartTableResult<IncomeItem>> Search(SmartTableParam param, CurrentUser currentUser)
        {
            // The category is loaded eagerly so each row reaches the item mapping with its
            // category attached.
            IQueryable<Income> query = _incomeRepository.Query()
                .Include(e => e.IncomeCategory);

            // The role filter is applied before the search filters, so users without Founder or
            // Income.Search see only rows they created, and paging totals count only those rows.
            query = await ApplyViewPermissionsFilter(query, currentUser);

            if (param.Search?.PredicateObject != null)
            {
                if (param.Search.PredicateObject.Keyword != null)
                {
                    string keyword = param.Search.PredicateObject.Keyword;
                    // The keyword is trimmed and lowercased, and both columns are lowercased in
                    // the query, so matching ignores case; for example " Rent " matches a
                    // description containing "Office RENT".
                    keyword = keyword.Trim().ToLower();
                    query = query.Where(x => x.Description.ToLower().Contains(keyword)
                                          || x.Note.ToLower().Contains(keyword));
                }

                // A category id of zero or less counts as no category filter.
                if (param.Search.PredicateObject.IncomeCategoryId != null
                    && param.Search.PredicateObject.IncomeCategoryId > 0)
                {
                    var categoryId = (int)param.Search.PredicateObject.IncomeCategoryId;
                    query = query.Where(x => x.IncomeCategoryId == categoryId);
                }

                if (param.Search.PredicateObject.Status != null)
                {
                    // Both sides are compared as integers; the incoming value is cast straight to
                    // IncomeStatus, with no check that it is a defined status.
                    var status = (IncomeStatus)param.Search.PredicateObject.Status;
                    query = query.Where(x => (int)x.Status == (int)status);
                }

                // The date range applies only when both ends are given; a range with one end is
                // ignored. Both ends are turned into local time and widened to whole days, so a
                // range from the 3rd to the 5th covers the start of the 3rd through the end of the
                // 5th.
                if (param.Search.PredicateObject.CreatedStart != null
                    && param.Search.PredicateObject.CreatedEnd != null)
                {
                    var startParam = (DateTimeOffset)param.Search.PredicateObject.CreatedStart;
                    var endParam = (DateTimeOffset)param.Search.PredicateObject.CreatedEnd;
                    var start = DateTimeHelper.StartOfDay(startParam.ToLocalTime());
                    var end = DateTimeHelper.EndOfDay(endParam.ToLocalTime());
                    query = query.Where(x => x.CreatedTime >= start && x.CreatedTime <= end);
                }
            }

            // Any sort sent by the caller is replaced: results always come newest first by
            // creation time.
            param.Sort = new Sort { Predicate = nameof(Income.CreatedTime), Reverse = true };

            // Paging and the forced sort come from param; each row is mapped with ToItem.
            // Everything after this line works on the current page only.
            var result = await query.Include(e => e.IncomeCategory).ToSmartTableResultAsync(param, x => x.ToItem());

            // Extra work after paging is bounded by the page size, not by the number of matching
            // rows.
            if (result.Items.Any())
            {
                // Preload ApprovedByUserName for all items
                var approvedByIds = result.Items
                    .Where(x => x.ApprovedBy.HasValue && x.ApprovedBy.Value > 0)
                    .Select(x => x.ApprovedBy.Value)
                    .Distinct()
                    .ToList();

                if (approvedByIds.Any())
                {
                    // Only Id and UserName are fetched, and matching is done in memory below.
                    var users = await _userRepository.Query()
                        .Where(u => approvedByIds.Contains(u.Id))
                        .Select(u => new { u.Id, u.UserName })
                        .ToListAsync();

                    foreach (var item in result.Items)
                    {
                        if (item.ApprovedBy.HasValue && item.ApprovedBy.Value > 0)
                        {
                            var user = users.FirstOrDefault(u => u.Id == item.ApprovedBy.Value);
                            // An approver id that no longer matches a user gives an empty name,
                            // not null.
                            item.ApprovedByUserName = user?.UserName ?? string.Empty;
                        }
                    }
                }

                // Batch query entities once to avoid N+1 per permission check
                var incomeIds = result.Items.Select(x => x.Id).ToList();

                // Permission checks need entities, which carry Status and
                // IncomeCategory.ApprovedBy, so the page's rows are loaded again in a single query
                // instead of one query per item.
                var incomeEntities = await _incomeRepository.Query()
                    .Include(e => e.IncomeCategory)
                    .Where(e => incomeIds.Contains(e.Id))
                    .ToListAsync();

                foreach (var item in result.Items)
                {
                    var income = incomeEntities.FirstOrDefault(e => e.Id == item.Id);
                    // A row that disappears between the two queries is skipped, and its action
                    // flags keep their default values.
                    if (income is null) continue;
                    // Each call may still make several role lookups for one item; see
                    // CalculatePermissions.
                    await CalculatePermissions(item, income, currentUser);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for an empty id, a missing row, or a row the caller may not view, so
        /// callers cannot tell these cases apart.
        /// </summary>
        public async Task<IncomeItem?> GetById(Guid id, CurrentUser currentUser)
        {
            if (id == Guid.Empty) return null;

            var income = await _incomeRepository.Query()
                .Include(e => e.IncomeCategory)
                .FirstOrDefaultAsync(e => e.Id == id);

            if (income is null) return null;

            // Uses the same rule as the Search filter, so a row missing from a user's search
            // results is also hidden here.
            var hasViewPermission = await HasViewPermission(income, currentUser);
            if (!hasViewPermission) return null;

            var item = income.ToItem();
            await CalculatePermissions(item, income, currentUser);

            // Load ApprovedByUserName
            if (item.Id != Guid.Empty && item.ApprovedBy > 0)
            {
                var user = await _userRepository.Query()
                    .FirstOrDefaultAsync(u => u.Id == item.ApprovedBy);
                if (user != null && user.Id > 0)
                {
                    item.ApprovedByUserName = user?.UserName ?? string.Empty;
                }
            }

            return item;
        }

        /// <summary>
        /// An empty model.Id means create and any other Id means update. The category is checked
        /// first in both cases, because it supplies the designated approver.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdate(IncomeModel model, CurrentUser currentUser)
        {
            var result = new BaseResult { Result = Result.Success };

            try
            {
                // Validate IncomeCategory exists
                var incomeCategory = await _incomeCategoryRepository.Query()
                    .FirstOrDefaultAsync(c => c.Id == model.IncomeCategoryId);

                if (incomeCategory is null)
                {
                    result.Result = Result.NotExists;
                    result.Message = "Không tìm thấy danh mục doanh thu!";
                    return result;
                }

                if (model.Id != Guid.Empty)
                {
                    // Update
                    var income = await _incomeRepository.Query()
                        .FirstOrDefaultAsync(e => e.Id == model.Id);

                    if (income is null)
                    {
                        result.Result = Result.NotExists;
                        result.Message = "Không tìm thấy doanh thu cần cập nhật!";
                        return result;
                    }

                    // Editing uses the view rule: Founder, Income.Search, or the creator of the
                    // income may edit.
                    if (!await HasViewPermission(income, currentUser))
                    {
                        result.Result = Result.NotExists;
                        result.Message = "Bạn không có quyền cập nhật doanh thu này";
                        return result;
                    }

                    // Approved and PaidToUser incomes are locked; Pending and Rejected ones can be
                    // edited. Status is not changed here, so an edited Rejected income stays
                    // Rejected.
                    if (income.Status == IncomeStatus.Approved || income.Status == IncomeStatus.PaidToUser)
                    {
                        result.Result = Result.NotExists;
                        result.Message = "Không thể cập nhật doanh thu đã được duyệt hoặc đã nhận tiền";
                        return result;
                    }

                    income.Description = model.Description;
                    income.Note = model.Note;
                    income.Amount = model.Amount;
                    income.IncomeCategoryId = model.IncomeCategoryId;
                    // The approver is copied again from the category, so moving an income to
                    // another category also changes who may approve it.
                    income.ApprovedBy = incomeCategory.ApprovedBy; // Assign approver based on category
                    income.UpdatedTime = DateTimeHelper.CurrentTime();
                    income.UpdatedBy = currentUser.UserId;
                    income.UpdatedByUserName = currentUser.UserName;

                    await _incomeRepository.UpdateAsync(income);
                    result.Message = "Cập nhật doanh thu thành công";
                }
                else
                {
                    // Create
                    var income = model.ToEntity();
                    // Id, Pending status, approver and audit fields are always set here and
                    // override whatever the model mapping produced.
                    income.Id = Guid.NewGuid();
                    income.Status = IncomeStatus.Pending;
                    income.ApprovedBy = incomeCategory.ApprovedBy; // Assign approver based on category
                    income.CreatedTime = DateTimeHelper.CurrentTime();
                    income.UpdatedTime = DateTimeHelper.CurrentTime();
                    income.CreatedBy = currentUser.UserId;
                    income.CreatedByUserName = currentUser.UserName;
                    income.UpdatedBy = currentUser.UserId;
                    income.UpdatedByUserName = currentUser.UserName;

                    await _incomeRepository.InsertAsync(income);
                    result.Message = "Tạo doanh thu thành công";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including from the repositories, becomes a Fail result whose
                // message includes the exception text; nothing is rethrown.
                result.Result = Result.Fail;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Checks run in order: non-empty id, existence, Pending status, then permission. The first
        /// failure returns right away with no writes.
        /// </summary>
        public async Task<BaseResult> Approve(Guid id, CurrentUser currentUser)
        {
            var result = new BaseResult();

            if (id == Guid.Empty)
            {
                result.Result = Result.NotExists;
                result.Message = "ID doanh thu không hợp lệ";
                return result;
            }

            // The category must be loaded because HasApprovePermission reads
            // IncomeCategory.ApprovedBy.
            var income = await _incomeRepository.Query()
                .Include(e => e.IncomeCategory)
                .FirstOrDefaultAsync(e => e.Id == id);

            if (income is null)
            {
                result.Result = Result.NotExists;
                result.Message = "Không tìm thấy doanh thu";
                return result;
            }

            if (income.Status != IncomeStatus.Pending)
            {
                // Failed status checks are reported as NotExists, like a missing row.
                result.Result = Result.NotExists;
                result.Message = "Chỉ có thể duyệt doanh thu đang chờ xử lý";
                return result;
            }

            var hasApprovePermission = await HasApprovePermission(income, currentUser);
            if (!hasApprovePermission)
            {
                result.Result = Result.NotExists;
                result.Message = "Bạn không có quyền duyệt doanh thu này";
                return result;
            }

            try
            {
                income.Status = IncomeStatus.Approved;
                // ApprovedBy is overwritten with the user who actually approved, replacing the
                // approver taken from the category.
                income.ApprovedBy = currentUser.UserId;
                income.UpdatedTime = DateTimeHelper.CurrentTime();
                income.UpdatedBy = currentUser.UserId;
                income.UpdatedByUserName = currentUser.UserName;

                await _incomeRepository.UpdateAsync(income);

                // Tạo history record
                await CreateIncomeHistory(income.Id, IncomeStatus.Approved, currentUser);

                result.Result = Result.Success;
                result.Message = "Duyệt doanh thu thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Same checks as Approve, plus a non-blank reason, which is checked before any database
        /// read.
        /// </summary>
        public async Task<BaseResult> Reject(Guid id, string rejectReason, CurrentUser currentUser)
        {
            var result = new BaseResult();

            if (id == Guid.Empty)
            {
                result.Result = Result.NotExists;
                result.Message = "ID doanh thu không hợp lệ";
                return result;
            }

            if (string.IsNullOrWhiteSpace(rejectReason))
            {
                result.Result = Result.NotExists;
                result.Message = "Lý do từ chối không được để trống";
                return result;
            }

            var income = await _incomeRepository.Query()
                .Include(e => e.IncomeCategory)
                .FirstOrDefaultAsync(e => e.Id == id);

            if (income is null)
            {
                result.Result = Result.NotExists;
                result.Message = "Không tìm thấy doanh thu";
                return result;
            }

            if (income.Status != IncomeStatus.Pending)
            {
                result.Result = Result.NotExists;
                result.Message = "Chỉ có thể từ chối doanh thu đang chờ xử lý";
                return result;
            }

            var hasRejectPermission = await HasRejectPermission(income, currentUser);
            if (!hasRejectPermission)
            {
                result.Result = Result.NotExists;
                result.Message = "Bạn không có quyền từ chối doanh thu này";
                return result;
            }

            try
            {
                income.Status = IncomeStatus.Rejected;
                income.RejectReason = rejectReason;
                // On rejection ApprovedBy records the rejecting user, so the field holds whoever
                // decided either way.
                income.ApprovedBy = currentUser.UserId;
                income.UpdatedTime = DateTimeHelper.CurrentTime();
                income.UpdatedBy = currentUser.UserId;
                income.UpdatedByUserName = currentUser.UserName;

                // Tạo history record với lý do từ chối
                await CreateIncomeHistory(income.Id, IncomeStatus.Rejected, currentUser, rejectReason);

                await _incomeRepository.UpdateAsync(income);

                result.Result = Result.Success;
                result.Message = "Từ chối doanh thu thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Moves an Approved income to PaidToUser and credits the full amount to the caller's own
        /// wallet. The optional note becomes the transaction note; when it is blank, a default note
        /// built from the category name is used.
        /// </summary>
        public async Task<BaseResult> MarkAsReceived(Guid id, CurrentUser currentUser, string note = "")
        {
            var result = new BaseResult();

            if (id == Guid.Empty)
            {
                result.Result = Result.NotExists;
                result.Message = "ID doanh thu không hợp lệ";
                return result;
            }

            var income = await _incomeRepository.Query()
                .Include(e => e.IncomeCategory)
                .FirstOrDefaultAsync(e => e.Id == id);

            if (income is null)
            {
                result.Result = Result.NotExists;
                result.Message = "Không tìm thấy doanh thu";
                return result;
            }

            if (income.Status != IncomeStatus.Approved)
            {
                result.Result = Result.NotExists;
                result.Message = "Chỉ có thể đánh dấu nhận tiền cho doanh thu đã được phê duyệt";
                return result;
            }

            // Paying out uses the same rule as approving: Founder, Income.Approve, or the
            // category's designated approver.
            var hasMarkPermission = await HasApprovePermission(income, currentUser);
            if (!hasMarkPermission)
            {
                result.Result = Result.NotExists;
                result.Message = "Bạn không có quyền đánh dấu nhận tiền cho doanh thu này";
                return result;
            }

            try
            {
                // Sử dụng transaction để đảm bảo tính toàn vẹn
                using (var dbTransaction = _walletRepository.BeginTransaction())
                {
                    // Works as a claim: the UPDATE matches the row only while it is still
                    // Approved, so once one call has moved it to PaidToUser, a later call affects
                    // 0 rows and stops here before touching the wallet.
                    var claimed = await _incomeRepository.Query()
                        .Where(e => e.Id == income.Id && e.Status == IncomeStatus.Approved)
                        .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, IncomeStatus.PaidToUser));
                    if (claimed == 0)
                    {
                        result.Result = Result.NotExists;
                        result.Message = "Chỉ có thể đánh dấu nhận tiền cho doanh thu đã được phê duyệt";
                        return result;
                    }

                    // Tìm ví cá nhân của người dùng hiện tại
                    var wallet = await _walletRepository.Query()
                        .FirstOrDefaultAsync(w => w.UserId == currentUser.UserId);

                    if (wallet is null)
                    {
                        result.Result = Result.NotExists;
                        result.Message = "Không tìm thấy ví của bạn";
                        return result;
                    }

                    // Tạo transaction chuyển tiền vào ví
                    var transferTransaction = new Transaction
                {
                    Id = Guid.NewGuid(),
                    Description = $"Doanh thu: {income.Description}",
                    Note = string.IsNullOrWhiteSpace(note) ? "Nhận tiền doanh thu " + income.IncomeCategory?.Name : note,
                    Amount = income.Amount,
                    CashAmount = 0,
                    TransferAmount = income.Amount,
                    WalletId = wallet.Id,
                    TransactionType = TransactionType.Transfer,
                    TransactionDirection = TransactionDirection.Income,
                    TransactionDate = DateTimeOffset.Now,
                    FromUserId = currentUser.UserId,
                    IncomeId = income.Id,
                    CreatedTime = DateTimeHelper.CurrentTime(),
                    UpdatedTime = DateTimeHelper.CurrentTime(),
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName,
                    IsDeleted = false
                };

                // Cập nhật số dư ví
                wallet.Balance = wallet.Balance + income.Amount;
                // The balance is raised in memory before it is copied, so BalanceAfterTransaction
                // stores the balance after the credit; for example 1,000,000 plus an income of
                // 250,000 gives 1,250,000 on both the wallet and the transaction. The whole amount
                // is recorded as a transfer, with a cash amount of 0.
                transferTransaction.BalanceAfterTransaction = wallet.Balance;

                // Lưu transaction trước
                await _transactionRepository.InsertAsync(transferTransaction);

                // Cập nhật ví
                await _walletRepository.UpdateAsync(wallet);

                // Cập nhật trạng thái thu nhập
                income.Status = IncomeStatus.PaidToUser;
                // Status is set again on the loaded entity to match the row already claimed above,
                // because UpdateAsync saves this entity; TransactionId links the income to the
                // wallet credit just created.
                income.TransactionId = transferTransaction.Id; // Link Income -> Transaction
                income.UpdatedTime = DateTimeHelper.CurrentTime();
                income.UpdatedBy = currentUser.UserId;
                income.UpdatedByUserName = currentUser.UserName;

                await _incomeRepository.UpdateAsync(income);

                // Xử lý deposit nếu income là type Deposit

                var depositCategoryIdStr = await _appConfigService.GetConfigValueAsync("Income.DriverDepositCategoryId");
                // A missing or non-integer config value falls back to category id 2; SubmitDeposit
                // uses the same key and fallback, so deposits it creates are recognized here.
                var depositCategoryId = int.TryParse(depositCategoryIdStr, out var didVal) ? didVal : 2;
                if (income.IncomeCategoryId == depositCategoryId)
                {
                    // A deposit-category income with no DepositUserId is still credited to the
                    // wallet, but no deposit is recorded and no user track is written.
                    if (income.DepositUserId.HasValue)
                    {
                        var depositResult = await _depositService.RecordDepositReceivedAsync(
                            income.DepositUserId.Value,
                            income.Amount,
                            income.Id,
                            currentUser);

                        if (depositResult.Result != Result.Success)
                        {
                            // A failed deposit record rolls back the database transaction, which
                            // covers the claim, the wallet credit and the transaction row written
                            // above, and the deposit service's message is returned to the caller.
                            await dbTransaction.RollbackAsync();
                            result.Result = Result.NotExists;
                            result.Message = depositResult.Message;
                            return result;
                        }

                        // The track entry is written for the depositing user, not for the current
                        // user, with the amount formatted without decimals.
                        await _userTrackService.CreateAsync(
                            income.DepositUserId.Value,
                            UserTrackAction.DepositReceived,
                            $"Xác nhận nhận cọc: {income.Amount:N0} đ",
                            currentUser,
                            income.Amount,
                            actionSource: ActionSource.User);
                    }
                }

                // Tạo history record
                await CreateIncomeHistory(income.Id, IncomeStatus.PaidToUser, currentUser, note);

                // The commit happens only after every step above has finished without an error
                // result or an exception.
                await dbTransaction.CommitAsync();

                result.Result = Result.Success;
                result.Message = "Đánh dấu nhận tiền thành công";
                } // dispose DbTransaction
            }
            catch (Exception ex)
            {
                // An exception before the commit leaves the using block without committing, and
                // the message includes the exception text.
                result.Result = Result.Fail;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Soft delete: the row stays in the table with IsDeleted set. The view rule decides who
        /// may delete, and only Pending or Rejected incomes can be deleted.
        /// </summary>
        public async Task<BaseResult> Delete(Guid id, CurrentUser currentUser)
        {
            var result = new BaseResult { Result = Result.Success };

            try
            {
                var entity = await _incomeRepository.Query().FirstOrDefaultAsync(e => e.Id == id);

                if (entity is null)
                {
                    result.Result = Result.NotExists;
                    result.Message = "Không tìm thấy doanh thu";
                    return result;
                }

                // Permission is checked after the row is found, so a missing row and a forbidden
                // row give different messages.
                if (!await HasViewPermission(entity, currentUser))
                {
                    result.Result = Result.NotExists;
                    result.Message = "Bạn không có quyền xóa doanh thu này";
                    return result;
                }

                // Chỉ cho phép xóa khi ở trạng thái pending hoặc rejected
                if (entity.Status == IncomeStatus.Approved || entity.Status == IncomeStatus.PaidToUser)
                {
                    result.Result = Result.NotExists;
                    result.Message = "Không thể xóa doanh thu đã được duyệt hoặc đã nhận tiền";
                    return result;
                }

                // Audit fields are updated together with the flag so the deleting user is
                // recorded.
                entity.IsDeleted = true;
                entity.UpdatedTime = DateTimeHelper.CurrentTime();
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;

                await _incomeRepository.UpdateAsync(entity);

                result.Message = "Xóa doanh thu thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Records a deposit submitted for userId as a Pending income in the configured deposit
        /// category, with an optional proof image. The amount reaches a wallet and the deposit
        /// service only later, through Approve and then MarkAsReceived.
        /// </summary>
        public async Task<BaseResult> SubmitDeposit(int userId, decimal amount, DateTime transferDate, string note, IFormFile? proofImage, CurrentUser currentUser)
        {
            var result = new BaseResult { Result = Result.Success };

            try
            {
                // Zero and negative amounts are rejected before any database access.
                if (amount <= 0)
                {
                    result.Result = Result.NotExists;
                    result.Message = "Số tiền phải lớn hơn 0";
                    return result;
                }

                var user = await _userRepository.Query()
                    .FirstOrDefaultAsync(u => u.Id == userId);

                if (user is null)
                {
                    result.Result = Result.NotExists;
                    result.Message = "Không tìm thấy người dùng";
                    return result;
                }

                // Kiểm tra hạn mức trách nhiệm của tài xế
                var pref = await _userPrefRepository.Query()
                    .FirstOrDefaultAsync(p => p.UserId == userId);
                // The limit applies only when a preference row exists and its limit is positive; a
                // missing row or a zero limit means no cap. remainingLimit holds paid plus new
                // amount: with a limit of 5,000,000, 4,000,000 already paid and 1,500,000
                // submitted, the total 5,500,000 is over the limit, and the message shows
                // 1,000,000 as the most that can still be paid.
                if (pref?.ResponsibilityDepositLimit > 0)
                {
                    var remainingLimit = pref.ResponsibilityDepositPaid + amount;
                    if (remainingLimit > pref.ResponsibilityDepositLimit)
                    {
                        result.Result = Result.NotExists;
                        result.Message = $"Vượt hạn mức cọc. Hạn mức: {pref.ResponsibilityDepositLimit:N0}, Đã đóng: {pref.ResponsibilityDepositPaid:N0}, Tối đa nộp thêm: {pref.ResponsibilityDepositLimit - pref.ResponsibilityDepositPaid:N0}";
                        return result;
                    }
                }

                // Tìm IncomeCategory loại deposit bằng config
                var depositCategoryIdStr = await _appConfigService.GetConfigValueAsync("Income.DriverDepositCategoryId");
                // Same config key and fallback as MarkAsReceived; if the resolved category row is
                // missing, the submission stops with a message naming the id used.
                var incomeCategoryId = int.TryParse(depositCategoryIdStr, out var did) ? did : 2;                var incomeCategory = await _incomeCategoryRepository.Query()
                    .FirstOrDefaultAsync(c => c.Id == incomeCategoryId);

                if (incomeCategory is null)
                {
                    result.Result = Result.NotExists;
                    result.Message = $"Không tìm thấy danh mục thu nhập (Id={incomeCategoryId}). Vui lòng kiểm tra cấu hình AppConfig.";
                    return result;
                }

                Guid? mediaId = null;

                // Upload ảnh nếu có
                if (proofImage != null && proofImage.Length > 0)
                {
                    var uploadResult = await _unifiedMediaService.ProcessImageAsync(proofImage, ImageType.DepositProof);

                    if (uploadResult.Result == Result.Success)
                    {
                        var media = new Media
                        {
                            Id = Guid.NewGuid(),
                            SystemPath = uploadResult.SystemPath,
                            AltText = "Ảnh chứng từ nộp cọc",
                            Caption = "Nộp cọc - " + user.FullName,
                            DisplayOrder = 0,
                            CreatedTime = DateTimeHelper.CurrentTime(),
                            UpdatedTime = DateTimeHelper.CurrentTime(),
                            CreatedBy = currentUser.UserId,
                            CreatedByUserName = currentUser.UserName,
                            UpdatedBy = currentUser.UserId,
                            UpdatedByUserName = currentUser.UserName
                        };

                        // The media row is saved before the income so the income can reference it
                        // through MediaId.
                        await _mediaRepository.InsertAsync(media);
                        mediaId = media.Id;
                    }
                }

                // Tạo Income record
                var income = new Income
                {
                    Id = Guid.NewGuid(),
                    Description = $"Nộp cọc - {user.FullName} ({user.UserName}) - {transferDate:dd/MM/yyyy}",
                    Note = note ?? "",
                    Amount = amount,
                    IncomeCategoryId = incomeCategoryId,
                    Status = IncomeStatus.Pending,
                    ApprovedBy = incomeCategory.ApprovedBy, // Assign approver based on category
                    DepositUserId = userId,
                    MediaId = mediaId,
                    CreatedTime = DateTimeHelper.CurrentTime(),
                    UpdatedTime = DateTimeHelper.CurrentTime(),
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName,
                    IsDeleted = false
                };

                // The income is saved first, and the CashDeposit track entry is written for the
                // depositing user only after that insert succeeds.
                await _incomeRepository.InsertAsync(income);

                // Tạo UserTrack record cho việc nộp cọc
                await _userTrackService.CreateAsync(userId, UserTrackAction.CashDeposit,
                    $"Nộp cọc trách nhiệm: {amount:N0} đ - Ngày CK: {transferDate:dd/MM/yyyy}",
                    currentUser, amount, note, actionSource: ActionSource.User);

                result.Message = $"Nộp cọc thành công {amount:N0} đ cho {user.FullName}";
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }
        #endregion

        #region Private Methods

        private async Task CreateIncomeHistory(Guid incomeId, IncomeStatus status, CurrentUser currentUser, string reason = "")
        {
        }

        /// <summary>
        /// Founder or Income.Search returns the query unchanged; every other user gets only rows
        /// whose CreatedBy equals their own id. Each call makes two role lookups.
        /// </summary>
        private async Task<IQueryable<Income>> ApplyViewPermissionsFilter(IQueryable<Income> query, CurrentUser currentUser)
        {
            // Nếu có quyền xem tất cả => không lọc
            var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
            var canSearch = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Income.Search");
            if (isFounder || canSearch)
            {
                return query;
            }

            // Nếu chỉ có quyền xem của bản thân => chỉ lấy của bản thân
            query = query.Where(x => x.CreatedBy == currentUser.UserId);

            return query;
        }

        /// <summary>
        /// Single-entity form of ApplyViewPermissionsFilter, with the same roles and the same
        /// creator rule, so list and detail views agree.
        /// </summary>
        private async Task<bool> HasViewPermission(Income income, CurrentUser currentUser)
        {
            var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
            var canSearch = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Income.Search");
            if (isFounder || canSearch)
            {
                return true;
            }

            return income.CreatedBy == currentUser.UserId;
        }

        /// <summary>
        /// Founder or Income.Approve grants the right for every income; without them only the
        /// category's designated approver qualifies. The income's IncomeCategory must already be
        /// loaded.
        /// </summary>
        private async Task<bool> HasApprovePermission(Income income, CurrentUser currentUser)
        {
            // Kiểm tra quyền Founder hoặc Income.Approve
            var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
            var canApprove = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Income.Approve");

            if (isFounder || canApprove)
            {
                return true;
            }

            // Nếu không có các quyền trên, thì chỉ người được chỉ định duyệt (ApprovedBy trong IncomeCategory) mới được duyệt
            return income.IncomeCategory.ApprovedBy == currentUser.UserId;
        }

        /// <summary>
        /// Rejecting uses exactly the approve rule, so anyone who may approve an income may also
        /// reject it.
        /// </summary>
        private async Task<bool> HasRejectPermission(Income income, CurrentUser currentUser)
        {
            // Quyền từ chối giống như quyền duyệt
            return await HasApprovePermission(income, currentUser);
        }

        /// <summary>
        /// Each flag is true only when the status fits and the permission check passes. Because
        /// &amp;&amp; short-circuits, role lookups run only when the status matches: a Pending
        /// income costs four lookups (approve and reject), an Approved one costs two (mark as
        /// received), and any other status costs none.
        /// </summary>
        private async Task CalculatePermissions(IncomeItem item, Income entity, CurrentUser currentUser)
        {
            //nếu đang pending thì có quyền duyệt hoặc từ chối
            //không có thì không có quyền
            item.CanApprove = entity.Status == IncomeStatus.Pending && await HasApprovePermission(entity, currentUser);
            item.CanReject = entity.Status == IncomeStatus.Pending && await HasRejectPermission(entity, currentUser);

            //nếu đang approved => có quyền đánh dấu tiền đã nhận
            item.CanMarkAsReceived = entity.Status == IncomeStatus.Approved && await HasApprovePermission(entity, currentUser);
        }
    
        #endregion
    }
}

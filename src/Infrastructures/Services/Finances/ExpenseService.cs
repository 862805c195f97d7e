/*
 * Manages expense records: searching and reading them with per-user visibility and action flags,
 * creating and editing them, moving them through Pending, Approved, Rejected and Paid, and
 * soft-deleting them. Access rests on roles from the permission service: "Founder" bypasses most
 * checks, and the others are the expense's creator, the category's approver, and the
 * "Expense.Approve", "Expense.Reject" and "Expense.MarkAsPaid" roles. Each status change saves the
 * expense and then writes an ExpenseHistory row through CreateHistoryAsync. Paying debits the
 * current user's debit wallet inside one database transaction. Paying also records a wallet
 * transaction, can notify the deposit service and marks any linked payroll record as paid.
 */
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.Services.Identity;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
  public class ExpenseService : IExpenseService
  {
    private readonly IRepository<Expense> _expenseRepository;
    private readonly IRepository<ExpenseCategory> _expenseCategoryRepository;
    private readonly IRepository<ExpenseHistory> _expenseHistoryRepository;
    private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepository;
    private readonly IRepository<Wallet> _walletRepository;
    private readonly IRepository<Transaction> _transactionRepository;
    private readonly IRepository<UserBankAccount> _userBankAccountRepository;
    private readonly Soldevel.BackEnd.Infrastructures.Services.Identity.IPermissionService _permissionService;
    /// <summary>
    /// Payroll records are looked up by ExpenseId so paying an expense can also mark the linked
    /// payroll entry as paid.
    /// </summary>
    private readonly IRepository<Lada.Framework.Data.Domains.Hr.EmployeePayrollRecord> _payrollRepository;
    /// <summary>
    /// Supplies the category ids, stored as strings, that decide which deposit-service call a paid
    /// expense triggers.
    /// </summary>
    private readonly IAppConfigService _appConfigService;
    private readonly Soldevel.BackEnd.Infrastructures.Services.Hr.IDepositService _depositService;
    public ExpenseService(
        IRepository<Expense> expenseRepository,
        IRepository<ExpenseCategory> expenseCategoryRepository,
        IRepository<ExpenseHistory> expenseHistoryRepository,
        IUserRepository<Lada.Framework.Data.Domains.Identity.User> userRepository,
        IRepository<Wallet> walletRepository,
        IRepository<Transaction> transactionRepository,
        IRepository<UserBankAccount> userBankAccountRepository,
        Soldevel.BackEnd.Infrastructures.Services.Identity.IPermissionService permissionService,
        IRepository<Lada.Framework.Data.Domains.Hr.EmployeePayrollRecord> payrollRepository,
        IAppConfigService appConfigService,
        Soldevel.BackEnd.Infrastructures.Services.Hr.IDepositService depositService)
    {
      _expenseRepository = expenseRepository;
      _expenseCategoryRepository = expenseCategoryRepository;
      _expenseHistoryRepository = expenseHistoryRepository;
      _userRepository = userRepository;
      _walletRepository = walletRepository;
      _transactionRepository = transactionRepository;
      _userBankAccountRepository = userBankAccountRepository;
      _permissionService = permissionService;
      _payrollRepository = payrollRepository;
      _appConfigService = appConfigService;
      _depositService = depositService;
    }

    /// <summary>
    /// Builds the query in three stages: visibility filter, optional filters from the dynamic
    /// predicate object, then a fixed sort and paging. After that it fills in approver user names
    /// and per-row permission flags for the returned page only.
    /// </summary>
    public async Task<SmartTableResult<ExpenseItem>> Search(SmartTableParam param, CurrentUser currentUser)
    {

      IQueryable<Expense> queryable = _expenseRepository.Query()
                      .Include(e => e.ExpenseCategory);

      // Visibility is applied first, so the keyword and other filters can only narrow what the
      // user may already see.
      queryable = await ApplyViewPermissionsFilter(queryable, currentUser);

      if (param.Search.PredicateObject != null)
      {
        dynamic search = param.Search.PredicateObject;

        if (search.Keyword != null)
        {
          string keyword = search.Keyword;
          // Both the keyword and the compared columns are lowercased, so matching ignores case;
          // for example "  Taxi " becomes "taxi" and matches a Description of "Taxi fare".
          keyword = keyword.Trim().ToLower();
          queryable = queryable.Where(x =>
                                  x.Description.ToLower().Contains(keyword) ||
                                  x.Note.ToLower().Contains(keyword));
        }

        // A category id of 0 or less counts as "all categories" and adds no filter.
        if (search.ExpenseCategoryId != null && search.ExpenseCategoryId > 0)
        {
          int categoryId = search.ExpenseCategoryId;
          queryable = queryable.Where(x => x.ExpenseCategoryId == categoryId);
        }

        if (search.Status != null)
        {
          ExpenseStatus status = search.Status;
          queryable = queryable.Where(x => x.Status == status);
        }

        // The date range applies only when both ends are given; a single bound is ignored. Each
        // end is converted to local time and widened to the whole day, so choosing the same day
        // for start and end returns everything created that day.
        if (search.CreatedStart != null && search.CreatedEnd != null)
        {
          DateTimeOffset start = search.CreatedStart;
          DateTimeOffset end = search.CreatedEnd;
          var startParam = DateTimeHelper.StartOfDay(start.ToLocalTime());
          var endParam = DateTimeHelper.EndOfDay(end.ToLocalTime());
          queryable = queryable.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
        }
      }

      // Any sort sent by the client is replaced, so results are always newest first by
      // CreatedTime.
      param.Sort = new Sort()
      {
        Predicate = "CreatedTime",
        Reverse = true
      };
      var result = await queryable.Include(e => e.ExpenseCategory).ToSmartTableResultAsync(param, x => x.ToItem());

      if (result.Items.Any())
      {

        // Distinct approver ids are gathered so all user names come from a single query rather
        // than one query per row.
        var approvedByIds = result.Items
                           .Where(x => x.ApprovedBy != null && x.ApprovedBy > 0)
                           .Select(x => x.ApprovedBy.Value)
                           .Distinct()
                           .ToList();

        if (approvedByIds.Any())
        {
          var approvedByUsers = await _userRepository.Query()
                  .Where(u => approvedByIds.Contains(u.Id))
                  .Select(u => new
                  {
                    Id = u.Id,
                    UserName = u.UserName
                  })
                  .ToListAsync();

          foreach (var item in result.Items)
          {

            if (item.ApprovedBy != null && item.ApprovedBy > 0)
            {
              var user = approvedByUsers.FirstOrDefault(u => u.Id == item.ApprovedBy.Value);
              // An approver id with no matching user yields an empty name instead of null.
              item.ApprovedByUserName = user?.UserName ?? "";
            }
          }
        }

        // The paged items are DTOs, so the entities with their categories are loaded again,
        // because CalculatePermissions needs the Expense and its ExpenseCategory.
        var expenseIds = result.Items.Select(x => x.Id).ToList();
        var expenses = await _expenseRepository.Query()
                              .Include(e => e.ExpenseCategory)
                              .Where(e => expenseIds.Contains(e.Id))
                              .ToListAsync();

        foreach (var item in result.Items)
        {
          var expense = expenses.FirstOrDefault(e => e.Id == item.Id);
          if (expense != null)
          {
            // Each row runs several role lookups, so the cost grows with page size.
            await CalculatePermissions(item, expense, currentUser);
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Returns null in three cases: an empty id, no matching expense, or a caller without view
    /// permission. Callers cannot tell these cases apart.
    /// </summary>
    public async Task<ExpenseItem> GetById(Guid id, CurrentUser currentUser)
    {
      if (id == Guid.Empty) return null;

      var expense = await _expenseRepository.Query()
                          .Include(e => e.ExpenseCategory)
                          .FirstOrDefaultAsync(e => e.Id == id);

      if (expense == null) return null;

      // HasViewPermission reads ExpenseCategory, which the Include above loads; without the
      // Include, only the creator check could pass.
      var hasViewPermission = await HasViewPermission(expense, currentUser);
      if (!hasViewPermission) return null;

      var expenseItem = expense.ToItem();

      await CalculatePermissions(expenseItem, expense, currentUser);

      if (expenseItem.Id != Guid.Empty && expenseItem.ApprovedBy != null && expenseItem.ApprovedBy > 0)
      {
        var approvedByUser = await _userRepository.Query()
                              .FirstOrDefaultAsync(u => u.Id == expenseItem.ApprovedBy);
        if (approvedByUser != null && approvedByUser.Id > 0)
        {
          expenseItem.ApprovedByUserName = approvedByUser?.UserName ?? string.Empty;
        }
      }

      // History rows are listed newest first; when none exist, Histories keeps whatever ToItem
      // gave it.
      var histories = await _expenseHistoryRepository.Query()
                             .Where(h => h.ExpenseId == id)
                             .OrderByDescending(h => h.CreatedTime)
                             .ToListAsync();
      if (histories.Any())
      {
        expenseItem.Histories = histories.Select(h => h.ToItem()).ToList();
      }

      return expenseItem;
    }

    /// <summary>
    /// An empty model Id means create and any other Id means update. Both paths first require an
    /// existing category, because the expense's approver is copied from that category. Exceptions
    /// become Result.Error with the exception message.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdate(ExpenseModel model, CurrentUser currentUser)
    {
      BaseResult result = new BaseResult() { Result = Result.Success };
      try
      {
        var expenseCategory = await _expenseCategoryRepository.Query()
                                  .FirstOrDefaultAsync(c => c.Id == model.ExpenseCategoryId);
        if (expenseCategory == null)
        {
          result.Result = Result.Failure;
          result.Message = "Không tìm thấy danh mục chi phí yêu cầu!";
          return result;
        }

        Expense existingExpense;
        if (model.Id != Guid.Empty)
        {

          existingExpense = await _expenseRepository.Query()
                                .FirstOrDefaultAsync(e => e.Id == model.Id);

          if (existingExpense == null)
          {
            result.Result = Result.Failure;
            result.Message = "Không tìm thấy chi phí cần cập nhật!";
            return result;
          }

          // Only a Founder or the expense's creator may edit it.
          var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
          if (!isFounder && existingExpense.CreatedBy != currentUser.UserId)
          {
            result.Result = Result.Failure;
            result.Message = "Bạn không có quyền cập nhật chi phí này";
            return result;
          }

          // Approved and Paid expenses are locked. Pending and Rejected ones can be edited, and
          // editing leaves the status unchanged.
          if (existingExpense.Status == ExpenseStatus.Approved || existingExpense.Status == ExpenseStatus.Paid)
          {
            result.Result = Result.Failure;
            result.Message = "Không thể cập nhật chi phí đã được duyệt hoặc đã chuyển tiền";
            return result;
          }

          existingExpense.Description = model.Description;
          existingExpense.Note = model.Note;
          existingExpense.Amount = model.Amount;
          existingExpense.ExpenseCategoryId = model.ExpenseCategoryId;
          // The approver is taken again from the chosen category, so moving an expense to another
          // category also changes who may approve it.
          existingExpense.ApprovedBy = expenseCategory.ApprovedBy;

          existingExpense.UserBankAccountId = model.UserBankAccountId;

          existingExpense.UpdatedTime = DateTimeHelper.CurrentTime();
          existingExpense.UpdatedBy = currentUser.UserId;
          existingExpense.UpdatedByUserName = currentUser.UserName;

          // The bank details are copied onto the expense as a snapshot; passing no account id
          // clears them.
          await CopyBankAccountInfo(existingExpense, model.UserBankAccountId);

          await _expenseRepository.UpdateAsync(existingExpense);

          var editNote = "Cập nhật thông tin chi phí";
          // An edit is logged with the same old and new status, which marks it as a content change
          // rather than a transition.
          await CreateHistoryAsync(existingExpense.Id, existingExpense.Status, existingExpense.Status, currentUser, editNote);

          result.Message = "Cập nhật chi phí thành công";
        }
        else
        {
          // Id, status, reject reason and audit fields are set after ToEntity, so any values the
          // client sent for them are overwritten.
          existingExpense = model.ToEntity();
          existingExpense.Id = Guid.NewGuid();

          existingExpense.Status = ExpenseStatus.Pending;
          existingExpense.RejectReason = null;

          existingExpense.CreatedTime = DateTimeHelper.CurrentTime();
          existingExpense.UpdatedTime = DateTimeHelper.CurrentTime();
          existingExpense.CreatedBy = currentUser.UserId;
          existingExpense.CreatedByUserName = currentUser.UserName;
          existingExpense.UpdatedBy = currentUser.UserId;
          existingExpense.UpdatedByUserName = currentUser.UserName;
          existingExpense.IsDeleted = false;

          existingExpense.ApprovedBy = expenseCategory.ApprovedBy;

          await CopyBankAccountInfo(existingExpense, model.UserBankAccountId);

          await _expenseRepository.InsertAsync(existingExpense);

          await CreateHistoryAsync(existingExpense.Id, null, ExpenseStatus.Pending, currentUser, "Tạo mới chi phí");

          result.Message = "Tạo chi phí thành công";
        }
      }
      catch (Exception ex)
      {
        result.Result = Result.Error;
        result.Message = "Lỗi hệ thống: " + ex.Message;
      }

      return result;
    }

    /// <summary>
    /// With an account id that matches an account, its number, holder and bank code and name are
    /// copied and the branch is always blanked. With an id that matches nothing, the expense's
    /// existing bank fields are left unchanged. With no id, all five fields are emptied.
    /// </summary>
    private async Task CopyBankAccountInfo(Expense expense, int? userBankAccountId)
    {
      if (userBankAccountId.HasValue)
      {
        var bankAccount = await _userBankAccountRepository
                                      .Query()
                                      .Include(x => x.Bank)
                                      .FirstOrDefaultAsync(x => x.Id == userBankAccountId.Value);
        if (bankAccount != null)
        {
          expense.BankAccountNumber = bankAccount.AccountNumber;
          expense.BankAccountHolderName = bankAccount.AccountHolderName;
          expense.BankCode = bankAccount.Bank?.BankCode ?? string.Empty;
          expense.BankName = bankAccount.Bank?.BrandName ?? string.Empty;
          expense.BankBranchName = string.Empty;
        }
      }
      else
      {
        expense.BankAccountNumber = string.Empty;
        expense.BankAccountHolderName = string.Empty;
        expense.BankCode = string.Empty;
        expense.BankName = string.Empty;
        expense.BankBranchName = string.Empty;
      }
    }

    /// <summary>
    /// Gives the expense a new id, applies UpdateCommonGuid and inserts it. On an exception it
    /// returns Result.Error with the full exception text and Id set to Guid.Empty.
    /// </summary>
    private async Task<ExpenseResult> Create(Expense expense)
    {
      ExpenseResult result = new ExpenseResult();
      try
      {

        expense.Id = Guid.NewGuid();

        expense = expense.UpdateCommonGuid();

        await _expenseRepository.InsertAsync(expense);
        result.Id = expense.Id;
        result.Result = Result.Success;
      }
      catch (Exception ex)
      {
        result.Result = Result.Error;
        result.Message = ex.ToString();
        result.Id = Guid.Empty;
      }

      return result;
    }

    /// <summary>
    /// Copies description, note, amount, category and approver from the given expense onto the
    /// stored one, then applies UpdateCommonGuid and saves. A missing id returns Failure before
    /// anything is written.
    /// </summary>
    private async Task<ExpenseResult> Update(Expense expense)
    {
      ExpenseResult result = new ExpenseResult() { Result = Result.Success };

      var expenseForUpdate = await _expenseRepository.Query()
                                    .FirstOrDefaultAsync(e => e.Id == expense.Id);
      if (expenseForUpdate == null)
      {
        result.Result = Result.Failure;
        result.Message = "Không tìm thấy chi phí yêu cầu!";
        return result;
      }

      try
      {
        expenseForUpdate.Description = expense.Description;
        expenseForUpdate.Note = expense.Note;
        expenseForUpdate.Amount = expense.Amount;
        expenseForUpdate.ExpenseCategoryId = expense.ExpenseCategoryId;
        expenseForUpdate.ApprovedBy = expense.ApprovedBy;

        expenseForUpdate = expenseForUpdate.UpdateCommonGuid();

        await _expenseRepository.UpdateAsync(expenseForUpdate);
        result.Id = expenseForUpdate.Id;
      }
      catch (Exception ex)
      {
        result.Result = Result.Error;
        result.Message = ex.ToString();
      }

      return result;
    }

    /// <summary>
    /// Moves an expense to Approved and clears any reject reason, so both Pending and Rejected
    /// expenses can be approved.
    /// </summary>
    public async Task<BaseResult> Approve(Guid id, CurrentUser currentUser)
    {
      BaseResult result = new BaseResult();

      if (id == Guid.Empty)
      {
        result.Result = Result.Failure;
        result.Message = "ID chi phí không hợp lệ";
        return result;
      }

      var expense = await _expenseRepository.Query()
                             .FirstOrDefaultAsync(e => e.Id == id);
      if (expense == null)
      {
        result.Result = Result.Failure;
        result.Message = "Không tìm thấy chi phí yêu cầu";
        return result;
      }

      var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
      // A non-Founder passes only when the expense's ApprovedBy is null or equals their own user
      // id; Unapprove and Reject use the same rule.
      if (!isFounder && expense.ApprovedBy != null)
      {
        if (expense.ApprovedBy.Value != currentUser.UserId)
        {
          result.Result = Result.Failure;
          result.Message = "Bạn không có quyền duyệt chi phí này";
          return result;
        }
      }

      if (expense.Status == ExpenseStatus.Approved || expense.Status == ExpenseStatus.Paid)
      {
        result.Result = Result.Failure;
        result.Message = "Chi phí đã được duyệt trước đó";
        return result;
      }

      try
      {
        var oldStatus = expense.Status;
        expense.Status = ExpenseStatus.Approved;
        expense.RejectReason = null;
        expense.UpdatedTime = DateTimeHelper.CurrentTime();
        expense.UpdatedBy = currentUser.UserId;
        expense.UpdatedByUserName = currentUser.UserName;

        await _expenseRepository.UpdateAsync(expense);

        await CreateHistoryAsync(expense.Id, oldStatus, ExpenseStatus.Approved, currentUser, "Duyệt chi phí");

        result.Result = Result.Success;
        result.Message = "Duyệt chi phí thành công";
      }
      catch (Exception ex)
      {
        result.Result = Result.Error;
        result.Message = ex.ToString();
      }

      return result;
    }

    /// <summary>
    /// Sends an Approved expense back to Pending; any other status, including Paid, is refused.
    /// </summary>
    public async Task<BaseResult> Unapprove(Guid id, CurrentUser currentUser)
    {
      BaseResult result = new BaseResult();

      if (id == Guid.Empty)
      {
        result.Result = Result.Failure;
        result.Message = "ID chi phí không hợp lệ";
        return result;
      }

      var expense = await _expenseRepository.Query()
                             .FirstOrDefaultAsync(e => e.Id == id);
      if (expense == null)
      {
        result.Result = Result.Failure;
        result.Message = "Không tìm thấy chi phí yêu cầu";
        return result;
      }

      var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
      if (!isFounder && expense.ApprovedBy != null)
      {
        if (expense.ApprovedBy.Value != currentUser.UserId)
        {
          result.Result = Result.Failure;
          result.Message = "Bạn không có quyền bỏ duyệt chi phí này";
          return result;
        }
      }

      if (expense.Status != ExpenseStatus.Approved)
      {
        result.Result = Result.Failure;
        result.Message = "Chỉ có thể bỏ duyệt chi phí đã được duyệt";
        return result;
      }

      try
      {
        var oldStatus = expense.Status;
        expense.Status = ExpenseStatus.Pending;
        expense.UpdatedTime = DateTimeHelper.CurrentTime();
        expense.UpdatedBy = currentUser.UserId;
        expense.UpdatedByUserName = currentUser.UserName;

        await _expenseRepository.UpdateAsync(expense);

        await CreateHistoryAsync(expense.Id, oldStatus, ExpenseStatus.Pending, currentUser, "Bỏ duyệt chi phí");

        result.Result = Result.Success;
        result.Message = "Bỏ duyệt chi phí thành công";
      }
      catch (Exception ex)
      {
        result.Result = Result.Error;
        result.Message = ex.ToString();
      }

      return result;
    }

    /// <summary>
    /// Rejects from any status except Rejected, Paid included, and requires a non-blank reason,
    /// which is stored trimmed.
    /// </summary>
    public async Task<BaseResult> Reject(Guid id, string rejectReason, CurrentUser currentUser)
    {
      BaseResult result = new BaseResult();

      if (id == Guid.Empty)
      {
        result.Result = Result.Failure;
        result.Message = "ID chi phí không hợp lệ";
        return result;
      }

      if (string.IsNullOrWhiteSpace(rejectReason))
      {
        result.Result = Result.Failure;
        result.Message = "Lý do từ chối là bắt buộc";
        return result;
      }

      var expense = await _expenseRepository.Query()
                             .FirstOrDefaultAsync(e => e.Id == id);
      if (expense == null)
      {
        result.Result = Result.Failure;
        result.Message = "Không tìm thấy chi phí yêu cầu";
        return result;
      }

      var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
      if (!isFounder && expense.ApprovedBy != null)
      {
        if (expense.ApprovedBy.Value != currentUser.UserId)
        {
          result.Result = Result.Failure;
          result.Message = "Bạn không có quyền từ chối chi phí này";
          return result;
        }
      }

      if (expense.Status == ExpenseStatus.Rejected)
      {
        result.Result = Result.Failure;
        result.Message = "Chi phí đã bị từ chối trước đó";
        return result;
      }

      try
      {
        ExpenseStatus oldStatus = expense.Status;
        expense.Status = ExpenseStatus.Rejected;
        expense.RejectReason = rejectReason.Trim();

        // A paid expense that is rejected loses its payment date, so PaymentsDate is set only
        // while the expense is in the Paid state.
        if (oldStatus == ExpenseStatus.Paid)
          expense.PaymentsDate = null;

        expense.UpdatedTime = DateTimeHelper.CurrentTime();
        expense.UpdatedBy = currentUser.UserId;
        expense.UpdatedByUserName = currentUser.UserName;

        await _expenseRepository.UpdateAsync(expense);

        await CreateHistoryAsync(expense.Id, oldStatus, ExpenseStatus.Rejected, currentUser, "Từ chối chi phí", rejectReason);

        result.Result = Result.Success;
        result.Message = "Từ chối chi phí thành công";
      }
      catch (Exception ex)
      {
        result.Result = Result.Error;
        result.Message = ex.ToString();
      }

      return result;
    }

    /// <summary>
    /// Pays an approved expense from the current user's debit wallet. The claim on the expense, the
    /// wallet debit, the transaction record, the deposit hook, the payroll update and the history
    /// row all run inside one database transaction.
    /// </summary>
    public async Task<BaseResult> MarkAsPaid(Guid id, CurrentUser currentUser, string note = "")
    {
      var result = new BaseResult();

      if (id == Guid.Empty)
      {
        result.Result = Result.Failure;
        result.Message = "ID chi phí không hợp lệ";
        return result;
      }

      var expense = await _expenseRepository.Query()
                             .Include(e => e.ExpenseCategory)
                             .FirstOrDefaultAsync(e => e.Id == id);
      if (expense == null)
      {
        result.Result = Result.Failure;
        result.Message = "Không tìm thấy chi phí yêu cầu";
        return result;
      }

      if (expense.Status != ExpenseStatus.Approved)
      {
        result.Result = Result.Failure;
        result.Message = "Chỉ có thể chuyển tiền cho chi phí đã được duyệt";
        return result;
      }

      if (expense.Status == ExpenseStatus.Paid)
      {
        result.Result = Result.Failure;
        result.Message = "Chi phí đã được chuyển tiền trước đó";
        return result;
      }

      // Every exit below either commits or rolls back this transaction before returning.
      using (var dbTransaction = _walletRepository.BeginTransaction())
      {
        try
        {

          // The money comes from the paying user's own debit wallet, not from the wallet of the
          // expense's creator.
          var wallet = await _walletRepository.Query()
                           .FirstOrDefaultAsync(w => w.UserId == currentUser.UserId &&
                                                           w.WalletType == WalletType.Debit);


          if (wallet == null)
          {

            // A missing debit wallet is created with a zero balance, so a first payment attempt by
            // a new payer always fails the balance check below.
            wallet = new Wallet
            {
              UserId = currentUser.UserId,
              Balance = 0,
              WalletType = WalletType.Debit,
              WalletStatus = WalletStatus.Active,
              CreatedTime = DateTimeHelper.CurrentTime(),
              UpdatedTime = DateTimeHelper.CurrentTime(),
              CreatedBy = currentUser.UserId,
              CreatedByUserName = currentUser.UserName,
              UpdatedBy = currentUser.UserId,
              UpdatedByUserName = currentUser.UserName,
              IsDeleted = false
            };
            await _walletRepository.InsertAsync(wallet);
          }

          // Example: a balance of 500,000 against an amount of 750,000 fails, and the message
          // shows both numbers in N0 format.
          if (wallet.Balance < expense.Amount)
          {
            // The wallet made above is kept, so it can be funded and the payment tried again.
            await dbTransaction.CommitAsync();
            result.Result = Result.Failure;
            result.Message = $"Số dư ví không đủ. Số dư hiện tại: {wallet.Balance:N0} VND, cần: {expense.Amount:N0} VND";
            return result;
          }

          // This conditional update works as a claim: it changes the row only while the row is
          // still Approved. If two payers race, the second one updates 0 rows and rolls back
          // instead of debiting twice.
          var claimed = await _expenseRepository.Query()
                              .Where(e => e.Id == expense.Id && e.Status == ExpenseStatus.Approved)
                              .ExecuteUpdateAsync(s => s.SetProperty(e => e.Status, ExpenseStatus.Paid));
          if (claimed == 0)
          {
            await dbTransaction.RollbackAsync();
            result.Result = Result.Failure;
            result.Message = "Chi phí đã được chuyển tiền trước đó";
            return result;
          }

          // The whole amount is booked as a transfer with a zero cash part, linked to the wallet
          // and the expense.
          var transactionRecord = new Transaction
          {
            Id = Guid.NewGuid(),
            Description = $"Chi phí: {expense.Description}",
            Note = string.IsNullOrWhiteSpace(note) ? $"Chuyển tiền cho chi phí {expense.ExpenseCategory?.Name}" : note,
            Amount = expense.Amount,
            CashAmount = 0,
            TransferAmount = expense.Amount,
            WalletId = wallet.Id,
            TransactionType = TransactionType.Income,
            TransactionDirection = TransactionDirection.Out,
            TransactionDate = DateTimeOffset.Now,
            FromUserId = currentUser.UserId,
            ExpenseId = expense.Id,
            CreatedTime = DateTimeHelper.CurrentTime(),
            UpdatedTime = DateTimeHelper.CurrentTime(),
            CreatedBy = currentUser.UserId,
            CreatedByUserName = currentUser.UserName,
            UpdatedBy = currentUser.UserId,
            UpdatedByUserName = currentUser.UserName,
            IsDeleted = false
          };

          // The balance is reduced in memory first so the new value can be stored on the
          // transaction; for example, 1,000,000 minus 250,000 records 750,000.
          wallet.Balance -= expense.Amount;
          transactionRecord.BalanceAfterTransaction = wallet.Balance;

          await _transactionRepository.InsertAsync(transactionRecord);

          await _walletRepository.UpdateAsync(wallet);

          // ExecuteUpdateAsync does not touch the tracked entity, which still holds Approved.
          // Setting Paid here stops UpdateAsync from writing Approved back over the claim.
          expense.Status = ExpenseStatus.Paid;
          expense.PaymentsDate = DateTimeHelper.CurrentTime();
          expense.UpdatedTime = DateTimeHelper.CurrentTime();
          expense.UpdatedBy = currentUser.UserId;
          expense.UpdatedByUserName = currentUser.UserName;

          await _expenseRepository.UpdateAsync(expense);

          // The deposit hook runs only for expenses tied to a deposit user. A non-success result
          // undoes the whole payment, and a null result, meaning neither configured category
          // matched, counts as success.
          if (expense.DepositUserId.HasValue)
          {
            var depositHookResult = await ApplyDepositExpenseHookAsync(expense, currentUser);
            if (depositHookResult != null && depositHookResult.Result != Result.Success)
            {
              await dbTransaction.RollbackAsync();
              result.Result = Result.Failure;
              result.Message = depositHookResult.Message;
              return result;
            }
          }

          var payrollRecord = await _payrollRepository.Query()
                                              .FirstOrDefaultAsync(p => p.ExpenseId == expense.Id);
          if (payrollRecord != null)
          {
            payrollRecord.Status = PayrollStatus.Paid;
            payrollRecord.UpdatedTime = DateTimeOffset.UtcNow;
            await _payrollRepository.UpdateAsync(payrollRecord);
          }

          // History always records Approved to Paid, because the claim above proved that was the
          // prior status.
          await CreateHistoryAsync(expense.Id, ExpenseStatus.Approved, ExpenseStatus.Paid, currentUser, string.IsNullOrWhiteSpace(note) ? "Chuyển tiền cho chi phí" : note);

          await dbTransaction.CommitAsync();

          result.Result = Result.Success;
          result.Message = $"Đã chuyển tiền thành công. Số tiền: {expense.Amount:N0} VND";
        }
        catch (Exception ex)
        {
          await dbTransaction.RollbackAsync();
          result.Result = Result.Error;
          result.Message = "Lỗi khi thực hiện giao dịch: " + ex.Message;
        }
      }

      return result;
    }

    /// <summary>
    /// Reads category ids from app config as strings; a missing or non-numeric value skips that
    /// branch. The refund category is checked first, so it wins if both settings hold the same id.
    /// This method requires DepositUserId to have a value.
    /// </summary>
    private async Task<BaseResult> ApplyDepositExpenseHookAsync(Expense expense, CurrentUser currentUser)
    {

      var refundCategoryIdStr = await _appConfigService.GetConfigValueAsync("Expense.DepositRefundCategoryId");

      if (int.TryParse(refundCategoryIdStr, out int refundCategoryId) && expense.ExpenseCategoryId == refundCategoryId)
      {

        return await _depositService.RecordRefundPaidAsync(
            expense.DepositUserId.Value,
            expense.Amount,
            expense.Id,
            currentUser);
      }

      var advanceCategoryIdStr = await _appConfigService.GetConfigValueAsync("Expense.SalaryAdvanceCategoryId");

      if (int.TryParse(advanceCategoryIdStr, out int advanceCategoryId) && expense.ExpenseCategoryId == advanceCategoryId)
      {

        return await _depositService.RecordAdvancePaidAsync(
            expense.DepositUserId.Value,
            expense.Amount,
            expense.Id,
            currentUser);
      }

      return null;
    }

    /// <summary>
    /// Founder-only. Each expense is handled in its own try block, so one failure does not stop the
    /// rest; unlike Approve, only Pending expenses are approved here.
    /// </summary>
    public async Task<BatchApproveResult> BatchApprove(List<Guid> ids, CurrentUser currentUser)
    {
      var result = new BatchApproveResult();

      var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
      if (!isFounder)
      {
        result.Result = Result.Failure;
        result.Message = "Chỉ Founder mới có quyền duyệt hàng loạt";
        return result;
      }

      if (ids == null || ids.Count == 0)
      {
        result.Result = Result.Failure;
        result.Message = "Vui lòng chọn ít nhất một chi phí để duyệt";
        return result;
      }

      // Ids with no matching expense are not in this list; they are reported after the loop.
      var expenses = await _expenseRepository.Query()
                              .Where(e => ids.Contains(e.Id))
                              .ToListAsync();

      foreach (var expense in expenses)
      {
        try
        {
          if (expense.Status == ExpenseStatus.Approved)
          {
            result.FailedCount++;
            result.FailedItems.Add(new BatchApproveFailedItem
            {
              Id = expense.Id,
              Description = expense.Description,
              Reason = "Chi phí đã được duyệt trước đó"
            });
            continue;
          }

          if (expense.Status != ExpenseStatus.Pending)
          {
            result.FailedCount++;
            result.FailedItems.Add(new BatchApproveFailedItem
            {
              Id = expense.Id,
              Description = expense.Description,
              Reason = "Chi phí không ở trạng thái chờ duyệt"
            });
            continue;
          }

          var oldStatus = expense.Status;
          expense.Status = ExpenseStatus.Approved;
          expense.RejectReason = null;
          expense.UpdatedTime = DateTimeHelper.CurrentTime();
          expense.UpdatedBy = currentUser.UserId;
          expense.UpdatedByUserName = currentUser.UserName;

          await _expenseRepository.UpdateAsync(expense);

          await CreateHistoryAsync(expense.Id, oldStatus, ExpenseStatus.Approved, currentUser, "Duyệt hàng loạt chi phí");

          result.SuccessCount++;
        }
        catch (Exception ex)
        {
          result.FailedCount++;
          result.FailedItems.Add(new BatchApproveFailedItem
          {
            Id = expense.Id,
            Description = expense.Description,
            Reason = "Lỗi: " + ex.Message
          });
        }
      }

      // Example: for three ids where two are approved and one is missing, the message reads "2/3".
      // Duplicate ids inflate the total and repeat the "not found" entry for a missing id.
      var foundIds = expenses.Select(e => e.Id).ToHashSet();
      foreach (var id in ids.Where(id => !foundIds.Contains(id)))
      {
        result.FailedCount++;
        result.FailedItems.Add(new BatchApproveFailedItem
        {
          Id = id,
          Description = "—",
          Reason = "Không tìm thấy chi phí"
        });
      }

      // The batch counts as a success when at least one expense was approved.
      result.Result = result.SuccessCount > 0 ? Result.Success : Result.Failure;
      result.Message = result.SuccessCount > 0
          ? $"Đã duyệt thành công {result.SuccessCount}/{ids.Count} chi phí"
          : "Không có chi phí nào được duyệt thành công";

      return result;
    }

    /// <summary>
    /// Soft delete: the row stays in place flagged IsDeleted, and no history row is written.
    /// </summary>
    public async Task<BaseResult> Delete(Guid id, CurrentUser currentUser)
    {
      BaseResult result = new BaseResult();

      if (id == Guid.Empty)
      {
        result.Result = Result.Failure;
        result.Message = "Yêu cầu xóa chi phí không hợp lệ";
        return result;
      }

      var expense = await _expenseRepository.Query().FirstOrDefaultAsync(e => e.Id == id);
      if (expense == null)
      {
        result.Result = Result.Failure;
        result.Message = "Không tìm thấy chi phí yêu cầu";
        return result;
      }

      try
      {
        expense.IsDeleted = true;
        expense.UpdatedTime = DateTimeHelper.CurrentTime();
        expense.UpdatedBy = currentUser.UserId;
        expense.UpdatedByUserName = currentUser.UserName;

        await _expenseRepository.UpdateAsync(expense);
        result.Result = Result.Success;
        result.Message = "Xóa chi phí thành công";
      }
      catch (Exception ex)
      {
        result.Result = Result.Error;
        result.Message = ex.ToString();
      }

      return result;
    }

    /// <summary>
    /// Sets the UI flags. CanMarkAsPaid comes from its role alone, so even a Founder needs that
    /// role. CanApprove and CanReject are given to a Founder, or otherwise need both the matching
    /// role and being the category's current approver; if the category is not loaded, the role
    /// alone is enough. Any exception turns all three flags off.
    /// </summary>
    private async Task CalculatePermissions(ExpenseItem expenseItem, Expense expense, CurrentUser currentUser)
    {
      try
      {

        var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");

        expenseItem.CanMarkAsPaid = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Expense.MarkAsPaid");

        if (expense.ExpenseCategory != null)
        {

          // This compares against the category's current approver, which can differ from the
          // ApprovedBy stored on the expense that Approve and Reject check.
          var canApproveByCategory = expense.ExpenseCategory.ApprovedBy == currentUser.UserId;
          var canApproveByRole = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Expense.Approve");
          var canRejectByRole = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Expense.Reject");

          expenseItem.CanApprove = isFounder || (canApproveByCategory && canApproveByRole);
          expenseItem.CanReject = isFounder || (canApproveByCategory && canRejectByRole);
        }
        else
        {

          expenseItem.CanApprove = isFounder || await _permissionService.UserHasRoleAsync(currentUser.UserId, "Expense.Approve");
          expenseItem.CanReject = isFounder || await _permissionService.UserHasRoleAsync(currentUser.UserId, "Expense.Reject");
        }
      }
      catch (Exception)
      {

        expenseItem.CanApprove = false;
        expenseItem.CanReject = false;
        expenseItem.CanMarkAsPaid = false;
      }
    }

    /// <summary>
    /// Founders and holders of "Expense.MarkAsPaid" see every expense. Others see only expenses
    /// they created or whose category they approve. The condition is an expression, so it is
    /// translated into the database query.
    /// </summary>
    private async Task<IQueryable<Expense>> ApplyViewPermissionsFilter(IQueryable<Expense> query, CurrentUser currentUser)
    {
      var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
      var canMarkAsPaid = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Expense.MarkAsPaid");

      if (isFounder || canMarkAsPaid)
      {
        return query;
      }

      return query.Where(e =>
          e.CreatedBy == currentUser.UserId ||
          (e.ExpenseCategory != null && e.ExpenseCategory.ApprovedBy == currentUser.UserId)
    );
    }

    /// <summary>
    /// In-memory version of ApplyViewPermissionsFilter; the two must keep the same rules, or
    /// GetById and Search would disagree about what a user can see.
    /// </summary>
    private async Task<bool> HasViewPermission(Expense expense, CurrentUser currentUser)
    {
      var isFounder = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Founder");
      var canMarkAsPaid = await _permissionService.UserHasRoleAsync(currentUser.UserId, "Expense.MarkAsPaid");

      if (isFounder || canMarkAsPaid)
      {
        return true;
      }
      return expense.CreatedBy == currentUser.UserId ||
         (expense.ExpenseCategory != null && expense.ExpenseCategory.ApprovedBy == currentUser.UserId);
    }

    /// <summary>
    /// A null oldStatus marks creation. Equal old and new statuses mark an edit without a
    /// transition. The reason is set only for rejections.
    /// </summary>
    private async Task CreateHistoryAsync(Guid expenseId, ExpenseStatus? oldStatus, ExpenseStatus newStatus, CurrentUser currentUser, string note = null, string reason = null)
    {
      var history = new ExpenseHistory
      {
        ExpenseId = expenseId,
        OldStatus = oldStatus,
        NewStatus = newStatus,
        Note = note,
        Reason = reason,
        CreatedTime = DateTimeHelper.CurrentTime(),
        CreatedBy = currentUser.UserId,
        CreatedByUserName = currentUser.UserName,
        UpdatedTime = DateTimeHelper.CurrentTime(),
        UpdatedBy = currentUser.UserId,
        UpdatedByUserName = currentUser.UserName,
        IsDeleted = false
      };

      await _expenseHistoryRepository.InsertAsync(history);
    }
  }
}

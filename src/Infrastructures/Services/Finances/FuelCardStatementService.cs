/*
 * Manages billing statements for fuel cards. It searches, loads, edits and soft-deletes them,
 * records payments, builds statements from unbilled transactions, seeds an opening debt, and
 * attaches chosen transactions. A transaction belongs to a statement through its
 * FuelCardStatementId. Generating a statement, seeding a debt and reconciling set that link.
 * Deleting a statement clears it, and GetUnlinkedTransactions lists the transactions where it is
 * null. When a payment is recorded, the statement's amounts and status are updated and saved
 * first. The fuel card service is then asked to recalculate the card's debt, and a matching
 * expense is recorded through the expense service.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.FuelCards;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Outstanding amounts are recomputed as TotalCharges minus PaidAmount wherever this service
/// changes either value.
/// </summary>
public class FuelCardStatementService : IFuelCardStatementService
{
    private readonly IRepository<FuelCardStatement> _repository;
    private readonly IRepository<FuelCard> _fuelCardRepository;
    private readonly IRepository<FuelCardTransaction> _transactionRepository;
    private readonly IExpenseService _expenseService;
    private readonly IAppConfigService _appConfigService;
    private readonly IFuelCardService _fuelCardService;

    public FuelCardStatementService(
        IRepository<FuelCardStatement> repository,
        IRepository<FuelCard> fuelCardRepository,
        IRepository<FuelCardTransaction> transactionRepository,
        IExpenseService expenseService,
        IAppConfigService appConfigService,
        IFuelCardService fuelCardService)
    {
        _repository = repository;
        _fuelCardRepository = fuelCardRepository;
        _transactionRepository = transactionRepository;
        _expenseService = expenseService;
        _appConfigService = appConfigService;
        _fuelCardService = fuelCardService;
    }

    /// <summary>
    /// Only statements that are not soft-deleted are returned. The fuel card and linked
    /// transactions are included for the item mapping.
    /// </summary>
    public async Task<SmartTableResult<FuelCardStatementItem>> Search(SmartTableParam param)
    {
        var query = _repository.Query()
            .Include(x => x.FuelCard)
            .Include(x => x.FuelCardTransactions)
            .Where(x => !x.IsDeleted);

        if (param.Search.PredicateObject is not null)
        {
            // A FuelCardId of zero or below is treated as no card filter.
            if (param.Search.PredicateObject!.FuelCardId != null && param.Search.PredicateObject!.FuelCardId > 0)
            {
                var fuelCardId = (int) param.Search.PredicateObject!.FuelCardId;
                query = query.Where(x => x.FuelCardId == fuelCardId);
            }
            if (param.Search.PredicateObject!.Status != null)
            {
                var status = (FuelCardStatementStatus) param.Search.PredicateObject!.Status;
                query = query.Where(x => x.Status == status);
            }
        }

        // Any sort sent by the caller is replaced, so results always come newest StatementDate
        // first.
        param.Sort = new Sort
        {
            Predicate = "StatementDate",
            Reverse = true
        };

        return await query.ToSmartTableResultAsync(param, x => x.ToItem());
    }

    /// <summary>
    /// Returns null both for a missing id and for a soft-deleted statement.
    /// </summary>
    public async Task<FuelCardStatementModel?> GetById(int id)
    {
        var entity = await _repository.Query()
            .Include(x => x.FuelCard)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        return entity?.ToModel();
    }

    /// <summary>
    /// An Id above zero updates an existing statement; any other Id inserts a new one.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdate(FuelCardStatementModel model)
    {
        var result = new BaseResult { Result = Result.Success };

        if (model.Id > 0)
        {
            var entity = await _repository.GetByIdAsync(model.Id);
            if (entity is null)
            {
                return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy kỳ sao kê" };
            }

            entity.FuelCardId = model.FuelCardId;
            entity.StatementDate = model.StatementDate;
            entity.PeriodFrom = model.PeriodFrom;
            entity.PeriodTo = model.PeriodTo;
            entity.DueDate = model.DueDate;
            entity.TotalCharges = model.TotalCharges;
            entity.PaidAmount = model.PaidAmount;
            // Outstanding is derived from the model, not taken from it. For example, 1,000,000
            // charged with 300,000 paid gives 700,000. Unlike PayStatement, this path does not
            // clamp the result at zero and does not derive Status from the amounts.
            entity.OutstandingAmount = model.TotalCharges - model.PaidAmount;
            entity.Status = model.Status;
            entity.ActualPaymentDate = model.ActualPaymentDate;
            entity.Notes = model.Notes;
            entity.UpdatedBy = model.UpdatedBy;
            entity.UpdatedByUserName = model.UpdatedByUserName;

            await _repository.UpdateAsync(entity);
        }
        else
        {
            var entity = model.ToEntity();
            entity.OutstandingAmount = model.TotalCharges - model.PaidAmount;
            await _repository.InsertAsync(entity);
        }

        return result;
    }

    /// <summary>
    /// Deletion is soft. Linked transactions are released first so they count as unbilled again and
    /// can go onto a new statement.
    /// </summary>
    public async Task<BaseResult> Delete(int id)
    {
        var entity = await _repository.GetByIdAsync(id);
        if (entity is null)
        {
            return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy kỳ sao kê" };
        }

        // Find and unlink associated transactions
        var linkedTransactions = await _transactionRepository.Query()
            .Where(x => x.FuelCardStatementId == id && !x.IsDeleted)
            .ToListAsync();

        foreach (var tx in linkedTransactions)
        {
            tx.FuelCardStatementId = null;
        }

        // The batch update is skipped when no transaction was linked.
        if (linkedTransactions.Any())
        {
            await _transactionRepository.UpdateAsync(linkedTransactions);
        }

        entity.IsDeleted = true;
        await _repository.UpdateAsync(entity);

        // The success message reports how many transactions were released.
        return new BaseResult { Result = Result.Success, Message = $"Xóa sao kê thành công, đã nhả {linkedTransactions.Count} giao dịch" };
    }

    /// <summary>
    /// The payment amount is added to what was already paid, so repeated calls accumulate partial
    /// payments.
    /// </summary>
    public async Task<BaseResult> PayStatement(PayStatementModel model)
    {
        var entity = await _repository.Query()
            .Include(x => x.FuelCardTransactions)
            .Include(x => x.FuelCard)
            .FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);

        if (entity is null)
        {
            return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy kỳ sao kê" };
        }

        entity.PaidAmount += model.PaidAmount;
        // For example, 1,000,000 charged with 400,000 paid, plus a 600,000 payment, gives
        // 1,000,000 paid and 0 outstanding. That marks the statement Paid.
        entity.OutstandingAmount = entity.TotalCharges - entity.PaidAmount;
        entity.ActualPaymentDate = model.PaymentDate;
        // An empty note in the request keeps the existing note instead of clearing it.
        entity.Notes = string.IsNullOrEmpty(model.Notes) ? entity.Notes : model.Notes;
        entity.UpdatedBy = model.UpdatedBy;
        entity.UpdatedByUserName = model.UpdatedByUserName;

        // An overpayment leaves a negative outstanding amount, which is clamped to zero. Only a
        // fully settled statement marks its included transactions reconciled.
        if (entity.OutstandingAmount <= 0)
        {
            entity.Status = FuelCardStatementStatus.Paid;
            entity.OutstandingAmount = 0;

            // Mark transactions as reconciled
            foreach (var tx in entity.FuelCardTransactions)
            {
                tx.IsReconciled = true;
            }
        }
        else
        {
            entity.Status = FuelCardStatementStatus.PartiallyPaid;
        }

        // The statement is saved before the card-level debt recalculation is requested, so that
        // step runs after the payment is stored.
        await _repository.UpdateAsync(entity);

        await _fuelCardService.RecalculateDebtAsync(entity.FuelCardId);

        // A zero or negative amount still updates the statement and the card debt, but no expense
        // is created.
        if (model.PaidAmount > 0)
        {
            // Auto-create expense
            var categoryIdStr = await _appConfigService.GetConfigValueAsync("Expense.FuelCardPaymentCategoryId");
            // A missing or non-numeric config value leaves the category id at 0.
            _ = int.TryParse(categoryIdStr, out var categoryId);

            // Falls back to a label built from the card id when the card has no number or was not
            // loaded.
            var cardNumber = entity.FuelCard?.CardNumber ?? $"Thẻ #{entity.FuelCardId}";
            
            var currentUser = new CurrentUser
            {
                UserId = model.UpdatedBy,
                UserName = model.UpdatedByUserName
            };

            // The expense is always recorded as a completed bank transfer. Its description carries
            // the card label, the statement's month and year, and the amount with thousands
            // separators.
            var expenseModel = new ExpenseModel
            {
                Description = $"TT thẻ dầu {cardNumber} - Kỳ {entity.StatementDate:MM/yyyy} ({model.PaidAmount:N0}đ)",
                Amount = model.PaidAmount,
                ExpenseCategoryId = categoryId,
                Status = Lada.Framework.Data.Enums.ExpenseStatus.PaymentCompleted,
                PaymentMethod = Lada.Framework.Data.Enums.ExpensePaymentMethod.BankTransfer
            };

            await _expenseService.CreateOrUpdate(expenseModel, currentUser);
        }

        return new BaseResult { Result = Result.Success, Message = "Thanh toán thành công" };
    }

    public async Task<BaseResult> GenerateStatement(int fuelCardId, DateTimeOffset periodFrom, DateTimeOffset periodTo)
    {
        var fuelCard = await _fuelCardRepository.GetByIdAsync(fuelCardId);
        if (fuelCard is null)
        {
            return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy thẻ xăng" };
        }

        // Both period bounds are inclusive. Transactions already on another statement are
        // excluded, so the same charge is never billed twice by this method.
        var transactions = await _transactionRepository.Query()
            .Where(x => x.FuelCardId == fuelCardId
                && x.FuelCardStatementId == null
                && x.TransactionDate >= periodFrom
                && x.TransactionDate <= periodTo
                && !x.IsDeleted)
            .ToListAsync();

        if (!transactions.Any())
        {
            // No statement is created when the period has no unbilled transactions.
            return new BaseResult { Result = Result.Failed, Message = "Không có giao dịch nào trong khoảng thời gian này" };
        }

        var totalCharges = transactions.Sum(x => x.Amount);
        // A card without its own grace period gets 20 days. A period ending 31 January is then due
        // 20 February.
        var graceDays = fuelCard.PaymentGraceDays ?? 20;
        var dueDate = periodTo.AddDays(graceDays);

        // The statement is dated at the period end and starts fully unpaid. It is recorded as
        // created by user 1 under the name System.
        var statement = new FuelCardStatement
        {
            FuelCardId = fuelCardId,
            StatementDate = periodTo,
            PeriodFrom = periodFrom,
            PeriodTo = periodTo,
            DueDate = dueDate,
            TotalCharges = totalCharges,
            PaidAmount = 0,
            OutstandingAmount = totalCharges,
            Status = FuelCardStatementStatus.Unpaid,
            CreatedBy = 1,
            CreatedByUserName = "System"
        };

        // The statement is inserted before the loop below, which copies statement.Id onto each
        // transaction.
        await _repository.InsertAsync(statement);

        foreach (var tx in transactions)
        {
            tx.FuelCardStatementId = statement.Id;
        }

        await _transactionRepository.UpdateAsync(transactions);

        return new BaseResult { Result = Result.Success, Message = "Tạo kỳ sao kê thành công" };
    }

    /// <summary>
    /// The card's CurrentDebt is overwritten with the given figure. A zero or negative figure stops
    /// after that, with no statement created.
    /// </summary>
    public async Task<BaseResult> InitializeDebt(InitializeDebtModel model)
    {
        var card = await _fuelCardRepository.GetByIdAsync(model.FuelCardId);
        if (card is null)
        {
            return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy thẻ xăng" };
        }

        // Update FuelCard CurrentDebt
        card.CurrentDebt = model.CurrentDebt;
        await _fuelCardRepository.UpdateAsync(card);

        if (model.CurrentDebt > 0)
        {
            // Create a statement for the initial debt
            var statement = new FuelCardStatement
            {
                FuelCardId = model.FuelCardId,
                StatementDate = model.CutoffDate,
                PeriodFrom = model.CutoffDate.AddMonths(-1), // Dummy period
                PeriodTo = model.CutoffDate,
                DueDate = model.CutoffDate.AddDays(card.PaymentGraceDays ?? 20),
                TotalCharges = model.CurrentDebt,
                PaidAmount = 0,
                OutstandingAmount = model.CurrentDebt,
                Status = FuelCardStatementStatus.Unpaid,
                Notes = $"Khởi tạo dư nợ ban đầu: {model.Notes}",
                CreatedBy = model.CreatedBy,
                CreatedByUserName = model.CreatedByUserName
            };

            await _repository.InsertAsync(statement);

            // Link all existing unlinked transactions up to the cutoff date to this statement
            var transactionsToLink = await _transactionRepository.Query()
                .Where(x => x.FuelCardId == model.FuelCardId 
                    && x.FuelCardStatementId == null 
                    && x.TransactionDate <= model.CutoffDate
                    && !x.IsDeleted)
                .ToListAsync();

            foreach (var tx in transactionsToLink)
            {
                tx.FuelCardStatementId = statement.Id;
            }

            if (transactionsToLink.Any())
            {
                await _transactionRepository.UpdateAsync(transactionsToLink);
            }
        }

        return new BaseResult { Result = Result.Success, Message = "Khởi tạo dư nợ thành công" };
    }

    /// <summary>
    /// Ids that do not exist or belong to soft-deleted transactions are silently skipped. The call
    /// fails only when none of them resolve.
    /// </summary>
    public async Task<BaseResult> ReconcileTransactions(int statementId, List<Guid> transactionIds)
    {
        var statement = await _repository.Query()
            .Include(x => x.FuelCardTransactions)
            .FirstOrDefaultAsync(x => x.Id == statementId && !x.IsDeleted);

        if (statement is null)
        {
            return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy kỳ sao kê" };
        }

        // Fetch transactions to link
        var transactions = await _transactionRepository.Query()
            .Where(x => transactionIds.Contains(x.Id) && !x.IsDeleted)
            .ToListAsync();

        if (!transactions.Any())
        {
            return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy giao dịch nào" };
        }

        // Link transactions to statement
        foreach (var tx in transactions)
        {
            // The link is overwritten, so a transaction already on another statement is moved to
            // this one.
            tx.FuelCardStatementId = statementId;
        }

        await _transactionRepository.UpdateAsync(transactions);

        // Recalculate statement total charges
        var allTx = await _transactionRepository.Query()
            .Where(x => x.FuelCardStatementId == statementId && !x.IsDeleted)
            .ToListAsync();

        statement.TotalCharges = allTx.Sum(x => x.Amount);
        statement.OutstandingAmount = statement.TotalCharges - statement.PaidAmount;

        await _repository.UpdateAsync(statement);

        return new BaseResult { Result = Result.Success, Message = $"Đã gắn {transactions.Count} giao dịch vào kỳ sao kê" };
    }

    /// <summary>
    /// Lists the transactions the other methods treat as unbilled, newest first, with the card
    /// included for the item mapping.
    /// </summary>
    public async Task<List<FuelCardTransactionItem>> GetUnlinkedTransactions(int fuelCardId)
    {
        var transactions = await _transactionRepository.Query()
            .Include(x => x.FuelCard)
            .Where(x => x.FuelCardId == fuelCardId && x.FuelCardStatementId == null && !x.IsDeleted)
            .OrderByDescending(x => x.TransactionDate)
            .ToListAsync();

        return transactions.Select(x => x.ToItem()).ToList();
    }
}

/*
 * Keeps vehicle loans and everything attached to them: the loan record with its trucks and
 * interest-rate periods, a stored equal-principal repayment schedule, uploaded documents, and an
 * early-settlement workflow built from fees. Creating or editing a loan writes the periods first
 * and then rebuilds the unpaid part of the schedule. Paying an installment or regenerating the
 * schedule recomputes the loan's paid totals and outstanding balance from the Paid and Late
 * schedule rows. A settlement fee moves from Pending to Approved by creating a linked Expense. A
 * settlement completes only when every fee is approved and each linked expense is Paid, and Search
 * applies that completion itself while listing. Loans, documents, fees and settlements are removed
 * by setting IsDeleted, while unpaid schedule rows are removed outright before the schedule is
 * rebuilt.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Results.Media;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Depends on one repository per loan-related entity, on the Expense repository for direct status
/// reads and writes, and on services for media upload, expense creation and deletion, and
/// configuration lookups by key.
/// </summary>
public class VehicleLoanService(
    IRepository<VehicleLoan> repository,
    IRepository<LoanRepaymentSchedule> scheduleRepository,
    IRepository<VehicleLoanTruck> truckRepository,
    IRepository<LoanInterestPeriod> interestPeriodRepository,
    IRepository<VehicleLoanDocument> documentRepository,
    IRepository<LoanSettlement> settlementRepository,
    IRepository<LoanSettlementFee> settlementFeeRepository,
    IUnifiedMediaService mediaService,
    IExpenseService expenseService,
    IRepository<Expense> expenseRepository,
    IAppConfigService appConfigService
) : IVehicleLoanService
{
    private readonly IRepository<VehicleLoan> _repository = repository;
    private readonly IRepository<LoanRepaymentSchedule> _scheduleRepository = scheduleRepository;
    private readonly IRepository<VehicleLoanTruck> _truckRepository = truckRepository;
    private readonly IRepository<LoanInterestPeriod> _interestPeriodRepository = interestPeriodRepository;
    private readonly IRepository<VehicleLoanDocument> _documentRepository = documentRepository;
    private readonly IRepository<LoanSettlement> _settlementRepository = settlementRepository;
    private readonly IRepository<LoanSettlementFee> _settlementFeeRepository = settlementFeeRepository;
    private readonly IUnifiedMediaService _mediaService = mediaService;
    private readonly IExpenseService _expenseService = expenseService;
    private readonly IRepository<Expense> _expenseRepository = expenseRepository;
    private readonly IAppConfigService _appConfigService = appConfigService;

    /// <summary>
    /// Returns one page of non-deleted loans. The filtered includes keep soft-deleted trucks,
    /// schedule rows and periods out of each loan's child collections. Each row on the page then
    /// gets settlement figures. Listing has a side effect: a pending settlement whose fees are all
    /// approved and paid is completed here.
    /// </summary>
    public async Task<SmartTableResult<VehicleLoanItem>> Search(SmartTableParam param)
    {
        var query = _repository.Query()
            .Include(x => x.Trucks.Where(t => !t.IsDeleted))
                .ThenInclude(t => t.Truck)
            .Include(x => x.RepaymentSchedules.Where(s => !s.IsDeleted))
            .Include(x => x.InterestPeriods.Where(p => !p.IsDeleted))
            .Where(x => !x.IsDeleted)
            .AsQueryable();

        if (param.Search.PredicateObject != null)
        {
            // The predicate object is read through dynamic, so Status and Keyword are looked up at
            // run time rather than checked by the compiler.
            dynamic search = param.Search.PredicateObject;

            if (search.Status != null)
            {
                // The dynamic value is copied into a typed local before the lambda because an
                // expression tree cannot contain dynamic operations.
                VehicleLoanStatus status = search.Status;
                query = query.Where(x => x.Status == status);
            }

            if (search.Keyword != null && !string.IsNullOrEmpty((string)search.Keyword))
            {
                // Matching ignores case by lowercasing both sides and is a substring test on
                // either field, so "ab" matches a contract number of "XAB-01".
                string keyword = ((string)search.Keyword).ToLower();
                query = query.Where(x =>
                    x.ContractNumber.ToLower().Contains(keyword) ||
                    x.BankName.ToLower().Contains(keyword));
            }
        }

        // Any sort sent by the caller is replaced, so pages always come newest CreatedTime first.
        param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };

        // Paging and the ToItem projection happen here, so the settlement work below only touches
        // the loans on this page.
        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

        // Enrich with settlement data
        if (result.Items?.Any() == true)
        {
            var loanIds = result.Items.Select(x => x.Id).ToList();
            // Loads the settlements for every loan on the page in one query, each with only its
            // non-deleted fees.
            var settlements = await _settlementRepository.Query()
                .Include(s => s.Fees.Where(f => !f.IsDeleted))
                .Where(s => loanIds.Contains(s.VehicleLoanId) && !s.IsDeleted)
                .ToListAsync();

            if (settlements.Any())
            {
                // Pre-load expense statuses in one query (avoid N+1)
                var allExpenseIds = settlements
                    .SelectMany(s => s.Fees)
                    .Where(f => f.ExpenseId.HasValue && f.PaymentStatus == SettlementFeePaymentStatus.Approved)
                    .Select(f => f.ExpenseId!.Value)
                    .Distinct()
                    .ToList();

                // Starts empty so the Contains lookups below still work when no approved fee has
                // an expense.
                var paidExpenseIds = new HashSet<Guid>();
                if (allExpenseIds.Any())
                {
                    var paidIds = await _expenseRepository.Query()
                        .Where(e => allExpenseIds.Contains(e.Id) && e.Status == ExpenseStatus.Paid)
                        .Select(e => e.Id)
                        .ToListAsync();
                    paidExpenseIds = paidIds.ToHashSet();
                }

                foreach (var item in result.Items)
                {
                    // A loan is matched with the first settlement found for it, and loans with
                    // none keep their default settlement fields.
                    var settlement = settlements.FirstOrDefault(s => s.VehicleLoanId == item.Id);
                    if (settlement != null)
                    {
                        var fees = settlement.Fees.ToList();
                        var approvedFees = fees.Where(f => f.PaymentStatus == SettlementFeePaymentStatus.Approved).ToList();
                        // A fee counts as paid only if it is approved, has an expense, and that
                        // expense is Paid. For example, with approved fees of 100 and 50 where
                        // only the 100 fee's expense is Paid, paidFees is 1 and paidAmount is 100.
                        var paidFees = approvedFees.Count(f => f.ExpenseId.HasValue && paidExpenseIds.Contains(f.ExpenseId.Value));
                        var paidAmount = approvedFees.Where(f => f.ExpenseId.HasValue && paidExpenseIds.Contains(f.ExpenseId.Value)).Sum(f => f.Amount);

                        // Auto-complete: if every fee is approved and paid, mark as Completed
                        if (settlement.Status == LoanSettlementStatus.Pending &&
                            fees.Count > 0 && approvedFees.Count == fees.Count &&
                            paidFees == fees.Count)
                        {
                            // CompleteSettlement reloads the loan and settlement, repeats its own
                            // checks and saves the changes. The in-memory settlement and item are
                            // then set to Completed so this response already shows the new state.
                            await CompleteSettlement(item.Id);
                            settlement.Status = LoanSettlementStatus.Completed;
                            item.Status = VehicleLoanStatus.Completed;
                        }

                        item.HasSettlement = true;
                        // Sent as the enum's integer value, not its name.
                        item.SettlementStatus = (int)settlement.Status;
                        item.SettlementTotalAmount = settlement.TotalSettlementAmount;
                        item.SettlementPaidAmount = paidAmount;
                        // Pending is the settlement total minus what has been paid. A total of 150
                        // with 100 paid gives 50.
                        item.SettlementPendingAmount = settlement.TotalSettlementAmount - paidAmount;
                        // Progress text is approved fees over all fees, e.g. "2/3" when two of
                        // three fees are approved.
                        item.SettlementApprovalProgress = $"{approvedFees.Count}/{fees.Count}";
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null for a missing or soft-deleted loan. Trucks (with their Truck entity), interest
    /// periods and documents are loaded, but schedule rows are not; those come from GetSchedule.
    /// </summary>
    public async Task<VehicleLoanModel?> GetById(int id)
    {
        var entity = await _repository.Query()
            .Include(x => x.Trucks.Where(t => !t.IsDeleted))
                .ThenInclude(t => t.Truck)
            .Include(x => x.InterestPeriods.Where(p => !p.IsDeleted))
            .Include(x => x.Documents.Where(d => !d.IsDeleted))
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        return entity?.ToModel();
    }

    /// <summary>
    /// An Id greater than zero means update, anything else means create. Both paths end with the
    /// repayment schedule regenerated or generated from the saved interest periods.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdate(VehicleLoanModel model)
    {
        if (model.Id > 0)
        {
            // Only non-deleted trucks and periods are included, so the sync helpers below only see
            // and replace live children.
            var entity = await _repository.Query()
                .Include(x => x.Trucks.Where(t => !t.IsDeleted))
                .Include(x => x.InterestPeriods.Where(p => !p.IsDeleted))
                .FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);

            if (entity == null)
                return new BaseResult { Result = Result.Error, Message = "Không tìm thấy hợp đồng vay" };

            entity.BankName = model.BankName;
            entity.ContractNumber = model.ContractNumber;
            entity.LoanAmount = model.LoanAmount;
            // This value is overwritten by SyncTrucks with the sum of the submitted truck prices.
            entity.TotalPurchasePrice = model.TotalPurchasePrice;
            entity.DownPayment = model.DownPayment;
            // If interest periods are submitted, SyncInterestPeriods replaces this with the rate
            // of the earliest period.
            entity.InterestRate = model.InterestRate;
            entity.TermMonths = model.TermMonths;
            entity.StartDate = model.StartDate;
            entity.MonthlyPaymentDay = model.MonthlyPaymentDay;
            entity.Notes = model.Notes;
            entity.UpdatedBy = model.UpdatedBy;
            entity.UpdatedByUserName = model.UpdatedByUserName;

            // Both sync helpers change fields on entity (TotalPurchasePrice, InterestRate), so
            // they run before UpdateAsync to have those derived values saved with the rest.
            await SyncTrucks(entity, model.Trucks);
            await SyncInterestPeriods(entity, model.InterestPeriods);

            await _repository.UpdateAsync(entity);

            // Regenerate schedule with updated interest periods
            // IMPORTANT: use the ORIGINAL model.InterestPeriods (has the user-edited rates),
            // don't re-query the DB because updates may not have flushed yet
            await RegenerateScheduleForUpdate(entity, model.InterestPeriods);
        }
        else
        {
            // Only non-deleted loans are checked, so a contract number used by a soft-deleted loan
            // can be reused.
            var contractExists = await _repository.Query()
                .AnyAsync(x => x.ContractNumber == model.ContractNumber && !x.IsDeleted);
            if (contractExists)
                return new BaseResult
                {
                    Result = Result.Error,
                    Message = $"Số hợp đồng '{model.ContractNumber}' đã tồn tại. Vui lòng kiểm tra lại.",
                };

            // A new loan starts Active with the whole loan amount outstanding. TotalPurchasePrice
            // is the sum of the truck prices, so trucks priced 500 and 700 give 1,200.
            var entity = model.ToEntity();
            entity.CurrentPrincipalBalance = model.LoanAmount;
            entity.TotalPurchasePrice = model.Trucks.Sum(t => t.PurchasePrice);
            entity.Status = VehicleLoanStatus.Active;

            // The truck and period rows below take entity.Id as their foreign key, so the loan is
            // inserted before any of them.
            await _repository.InsertAsync(entity);

            foreach (var truckModel in model.Trucks)
            {
                // Each submitted truck becomes a new link row. Any Id on the truck model is
                // ignored when creating.
                await _truckRepository.InsertAsync(new VehicleLoanTruck
                {
                    VehicleLoanId = entity.Id,
                    TruckId = truckModel.TruckId,
                    PurchasePrice = truckModel.PurchasePrice,
                    Notes = truckModel.Notes,
                    CreatedBy = entity.CreatedBy,
                    CreatedByUserName = entity.CreatedByUserName,
                });
            }

            // Create interest periods
            if (model.InterestPeriods?.Any() == true)
            {
                foreach (var periodModel in model.InterestPeriods)
                {
                    await _interestPeriodRepository.InsertAsync(new LoanInterestPeriod
                    {
                        VehicleLoanId = entity.Id,
                        FromMonth = periodModel.FromMonth,
                        ToMonth = periodModel.ToMonth,
                        AnnualInterestRate = periodModel.AnnualInterestRate,
                        Notes = periodModel.Notes,
                        CreatedBy = entity.CreatedBy,
                        CreatedByUserName = entity.CreatedByUserName,
                    });
                }

                // The loan's headline rate is the rate of the period with the smallest FromMonth.
                // Periods 1–12 at 7.5 and 13–60 at 10 give 7.5.
                entity.InterestRate = model.InterestPeriods.OrderBy(p => p.FromMonth).First().AnnualInterestRate;
                await _repository.UpdateAsync(entity);
            }

            // Re-fetch the entity with interest periods so GenerateAmortizationSchedule uses them
            var loanWithPeriods = await _repository.Query()
                .Include(x => x.InterestPeriods)
                .FirstOrDefaultAsync(x => x.Id == entity.Id);

            // Falls back to the in-memory entity if the re-fetch finds nothing. In that case rates
            // come from whatever InterestPeriods the entity already holds.
            await GenerateAmortizationSchedule(loanWithPeriods ?? entity);
        }

        return new BaseResult { Result = Result.Success };
    }

    /// <summary>
    /// Only the loan row is flagged. Its trucks, periods, schedule rows, documents and settlement
    /// keep their own IsDeleted values.
    /// </summary>
    public async Task<BaseResult> Delete(int id)
    {
        var entity = await _repository.GetByIdAsync(id);
        if (entity == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy hợp đồng vay" };

        entity.IsDeleted = true;
        await _repository.UpdateAsync(entity);
        return new BaseResult { Result = Result.Success };
    }

    // ── Repayment Schedule ──

    public async Task<List<LoanRepaymentScheduleItem>> GetSchedule(int vehicleLoanId)
    {
        // Regeneration keeps paid rows and adds new rows numbered after them, so ordering by
        // PeriodNumber gives the full timeline.
        var schedules = await _scheduleRepository.Query()
            .Where(x => x.VehicleLoanId == vehicleLoanId && !x.IsDeleted)
            .OrderBy(x => x.PeriodNumber)
            .ToListAsync();

        return schedules.Select(x => x.ToItem()).ToList();
    }

    /// <summary>
    /// Records the actual amounts for one schedule row and marks it Paid or Late. It then
    /// recomputes the loan's totals and books interest and principal as Paid expenses.
    /// </summary>
    public async Task<BaseResult> PayInstallment(PayLoanInstallmentModel model)
    {
        var schedule = await _scheduleRepository.GetByIdAsync(model.Id);
        if (schedule == null || schedule.IsDeleted)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy kỳ trả góp" };

        // Late is a paid status too, so a row paid after its due date cannot be paid a second
        // time.
        if (schedule.Status == LoanPaymentStatus.Paid || schedule.Status == LoanPaymentStatus.Late)
            return new BaseResult { Result = Result.Error, Message = "Kỳ trả góp đã được thanh toán" };

        // The loan is only used for the expense description. If it is not found, the description
        // falls back to the loan id.
        var loan = await _repository.GetByIdAsync(schedule.VehicleLoanId);

        schedule.ActualPaidDate = model.ActualPaidDate;
        schedule.ActualPrincipalAmount = model.ActualPrincipalAmount;
        schedule.ActualInterestAmount = model.ActualInterestAmount;
        schedule.ActualPaidAmount = model.ActualPrincipalAmount + model.ActualInterestAmount;
        schedule.Notes = model.Notes;
        schedule.UpdatedBy = model.UpdatedBy;
        schedule.UpdatedByUserName = model.UpdatedByUserName;

        // Auto-calculate actual annual interest rate in percent: (interest / principal) * 12 * 100
        var principalBase = schedule.RemainingBalance + schedule.PrincipalAmount;
        if (principalBase > 0 && model.ActualInterestAmount > 0)
        {
            schedule.ActualInterestRate = Math.Round(
                (model.ActualInterestAmount / principalBase) * 12 * 100, 2);
        }
        else
        {
            // A zero base or zero interest stores 0 and avoids dividing by zero.
            schedule.ActualInterestRate = 0;
        }

        // Auto-set status: Late if paid after due date
        if (model.ActualPaidDate > schedule.DueDate)
            schedule.Status = LoanPaymentStatus.Late;
        else
            schedule.Status = LoanPaymentStatus.Paid;

        await _scheduleRepository.UpdateAsync(schedule);

        // UpdateLoanBalance reads the schedule rows back from the repository, so it must run after
        // this row is saved.
        await UpdateLoanBalance(schedule.VehicleLoanId);

        // Auto-create Expense records
        var currentUser = new CurrentUser { UserId = model.UpdatedBy, UserName = model.UpdatedByUserName };
        var loanDesc = loan != null ? $"{loan.ContractNumber} - {loan.BankName}" : $"Vay #{schedule.VehicleLoanId}";

        if (model.ActualInterestAmount > 0)
        {
            // A missing or non-numeric config value makes TryParse leave the category id at 0,
            // which is passed on as is.
            var interestCatIdStr = await _appConfigService.GetConfigValueAsync("Expense.LoanInterestCategoryId");
            int.TryParse(interestCatIdStr, out var interestCatId);
            // Interest and principal each get their own expense, created directly as Paid by bank
            // transfer. An amount of zero creates no expense for that part.
            var interestExpense = new Soldevel.BackEnd.Infrastructures.DTO.Models.Finances.ExpenseModel
            {
                Description = $"Lãi vay kỳ {schedule.PeriodNumber} - {loanDesc}",
                Amount = model.ActualInterestAmount,
                ExpenseCategoryId = interestCatId,
                Status = ExpenseStatus.Paid,
                PaymentMethod = ExpensePaymentMethod.BankTransfer,
            };
            await _expenseService.CreateOrUpdate(interestExpense, currentUser);
        }

        if (model.ActualPrincipalAmount > 0)
        {
            var principalCatIdStr = await _appConfigService.GetConfigValueAsync("Expense.LoanPrincipalCategoryId");
            int.TryParse(principalCatIdStr, out var principalCatId);
            var principalExpense = new Soldevel.BackEnd.Infrastructures.DTO.Models.Finances.ExpenseModel
            {
                Description = $"Gốc vay kỳ {schedule.PeriodNumber} - {loanDesc}",
                Amount = model.ActualPrincipalAmount,
                ExpenseCategoryId = principalCatId,
                Status = ExpenseStatus.Paid,
                PaymentMethod = ExpensePaymentMethod.BankTransfer,
            };
            await _expenseService.CreateOrUpdate(principalExpense, currentUser);
        }

        return new BaseResult { Result = Result.Success, Message = "Thanh toán kỳ trả góp thành công" };
    }

    /// <summary>
    /// Checks that the new periods cover months 1 to TermMonths without gaps or overlaps. It then
    /// replaces the stored periods, updates the headline rate and rebuilds the unpaid schedule.
    /// </summary>
    public async Task<BaseResult> UpdateInterestPeriods(int vehicleLoanId, List<LoanInterestPeriodModel> periods)
    {
        var loan = await _repository.Query()
            .Include(x => x.InterestPeriods.Where(p => !p.IsDeleted))
            .Include(x => x.RepaymentSchedules.Where(s => !s.IsDeleted))
            .FirstOrDefaultAsync(x => x.Id == vehicleLoanId && !x.IsDeleted);

        if (loan == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy hợp đồng vay" };

        // Validate: no overlapping or gaps
        if (periods?.Any() == true)
        {
            // Example for a 24-month loan: 1–6 and 7–24 pass. 1–6 and 8–24 fail on the second
            // period. 2–24 fails because the first period must start at 1. Overlaps also fail,
            // since each FromMonth must equal the previous ToMonth plus one.
            var sorted = periods.OrderBy(p => p.FromMonth).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                if (sorted[i].FromMonth > sorted[i].ToMonth)
                    return new BaseResult { Result = Result.Error, Message = $"Giai đoạn {i + 1}: Tháng bắt đầu phải nhỏ hơn hoặc bằng tháng kết thúc" };
                if (i == 0 && sorted[i].FromMonth != 1)
                    return new BaseResult { Result = Result.Error, Message = "Giai đoạn đầu tiên phải bắt đầu từ tháng 1" };
                if (i > 0 && sorted[i].FromMonth != sorted[i - 1].ToMonth + 1)
                    return new BaseResult { Result = Result.Error, Message = $"Giai đoạn {i + 1}: Tháng bắt đầu phải liền sau giai đoạn trước (tháng {sorted[i - 1].ToMonth + 1})" };
            }

            // The last sorted period must end exactly at the loan term.
            if (sorted.Last().ToMonth != loan.TermMonths)
                return new BaseResult { Result = Result.Error, Message = $"Giai đoạn cuối phải kết thúc ở tháng {loan.TermMonths}" };
        }

        // Delete old
        foreach (var oldPeriod in loan.InterestPeriods.Where(p => !p.IsDeleted).ToList())
        {
            // This runs even when periods is null or empty. The loan then has no periods left, and
            // the rebuilt rows fall back to loan.InterestRate, which stays unchanged.
            await _interestPeriodRepository.DeleteAsync(oldPeriod);
        }

        // Create new
        if (periods?.Any() == true)
        {
            foreach (var periodModel in periods)
            {
                await _interestPeriodRepository.InsertAsync(new LoanInterestPeriod
                {
                    VehicleLoanId = vehicleLoanId,
                    FromMonth = periodModel.FromMonth,
                    ToMonth = periodModel.ToMonth,
                    AnnualInterestRate = periodModel.AnnualInterestRate,
                    Notes = periodModel.Notes,
                    CreatedBy = loan.CreatedBy,
                    CreatedByUserName = loan.CreatedByUserName,
                });
            }

            loan.InterestRate = periods.OrderBy(p => p.FromMonth).First().AnnualInterestRate;
            await _repository.UpdateAsync(loan);
        }

        // Regenerate pending schedule entries with new interest rates
        await RegenerateSchedule(vehicleLoanId);

        return new BaseResult { Result = Result.Success, Message = "Cập nhật giai đoạn lãi suất thành công" };
    }

    public async Task<List<LoanInterestPeriodItem>> GetInterestPeriods(int vehicleLoanId)
    {
        var periods = await _interestPeriodRepository.Query()
            .Where(x => x.VehicleLoanId == vehicleLoanId && !x.IsDeleted)
            .OrderBy(x => x.FromMonth)
            .ToListAsync();

        return periods.Select(x => x.ToItem()).ToList();
    }

    // ── Private Helpers ──

    private async Task SyncInterestPeriods(VehicleLoan entity, List<LoanInterestPeriodModel>? periodModels)
    {
        // A null list leaves the stored periods untouched. An empty list deletes them all without
        // inserting any, and leaves InterestRate as the model set it. No range check happens here,
        // unlike UpdateInterestPeriods.
        if (periodModels == null) return;

        var existing = entity.InterestPeriods.Where(p => !p.IsDeleted).ToList();
        foreach (var oldPeriod in existing)
        {
            await _interestPeriodRepository.DeleteAsync(oldPeriod);
        }

        foreach (var periodModel in periodModels)
        {
            await _interestPeriodRepository.InsertAsync(new LoanInterestPeriod
            {
                VehicleLoanId = entity.Id,
                FromMonth = periodModel.FromMonth,
                ToMonth = periodModel.ToMonth,
                AnnualInterestRate = periodModel.AnnualInterestRate,
                Notes = periodModel.Notes,
                CreatedBy = entity.CreatedBy,
                CreatedByUserName = entity.CreatedByUserName,
            });
        }

        if (periodModels.Any())
            entity.InterestRate = periodModels.OrderBy(p => p.FromMonth).First().AnnualInterestRate;
    }

    private async Task SyncTrucks(VehicleLoan entity, List<VehicleLoanTruckModel> truckModels)
    {
        // Submitted trucks with an Id greater than zero name existing link rows to keep. Every
        // loaded link not named is deleted, named ones are updated, and Id 0 inserts a new link. A
        // named Id that is not among the loaded trucks is skipped.
        var existingTruckIds = truckModels.Where(t => t.Id > 0).Select(t => t.Id).ToList();
        var trucksToRemove = entity.Trucks.Where(t => !existingTruckIds.Contains(t.Id)).ToList();
        foreach (var truck in trucksToRemove)
        {
            await _truckRepository.DeleteAsync(truck);
        }

        foreach (var truckModel in truckModels)
        {
            if (truckModel.Id > 0)
            {
                var existing = entity.Trucks.FirstOrDefault(t => t.Id == truckModel.Id);
                if (existing != null)
                {
                    existing.TruckId = truckModel.TruckId;
                    existing.PurchasePrice = truckModel.PurchasePrice;
                    existing.Notes = truckModel.Notes;
                    await _truckRepository.UpdateAsync(existing);
                }
            }
            else
            {
                await _truckRepository.InsertAsync(new VehicleLoanTruck
                {
                    VehicleLoanId = entity.Id,
                    TruckId = truckModel.TruckId,
                    PurchasePrice = truckModel.PurchasePrice,
                    Notes = truckModel.Notes,
                    CreatedBy = entity.CreatedBy,
                    CreatedByUserName = entity.CreatedByUserName,
                });
            }
        }

        // Recomputed from every submitted truck, including ones skipped above.
        entity.TotalPurchasePrice = truckModels.Sum(t => t.PurchasePrice);
    }

    /// <summary>
    /// Finds the first period whose inclusive FromMonth–ToMonth range holds the month, otherwise
    /// uses loan.InterestRate. With periods 1–12 at 8 and 13–36 at 10, month 12 gives 8, month 13
    /// gives 10, and month 40 gives the loan's rate.
    /// </summary>
    private decimal GetInterestRateForPeriod(VehicleLoan loan, int periodNumber)
    {
        if (loan.InterestPeriods?.Any() == true)
        {
            var period = loan.InterestPeriods.FirstOrDefault(p => periodNumber >= p.FromMonth && periodNumber <= p.ToMonth);
            return period?.AnnualInterestRate ?? loan.InterestRate;
        }

        return loan.InterestRate;
    }

    /// <summary>
    /// Builds an equal-principal schedule with interest on the declining balance. Example: 1,000
    /// over 3 months at 12% gives a principal of 333 per month and a monthly rate of 0.01. The rows
    /// are 333 + 10, 333 + 7 (interest 6.67 rounded) and 334 + 3 (interest 3.34 rounded).
    /// </summary>
    private async Task GenerateAmortizationSchedule(VehicleLoan loan)
    {
        // Math.Round with no mode rounds halves to the even neighbour, so 2.5 becomes 2 and 3.5
        // becomes 4.
        var monthlyPrincipal = Math.Round(loan.LoanAmount / loan.TermMonths, 0);
        var remaining = loan.LoanAmount;
        var schedules = new List<LoanRepaymentSchedule>();

        for (var i = 1; i <= loan.TermMonths; i++)
        {
            var annualRate = GetInterestRateForPeriod(loan, i);
            var monthlyRate = annualRate / 100m / 12m;
            var interestAmount = Math.Round(remaining * monthlyRate, 0);
            // The last period takes whatever is left, which absorbs rounding so the principal
            // amounts add up exactly to LoanAmount.
            var principalAmount = i == loan.TermMonths ? remaining : monthlyPrincipal;
            remaining -= principalAmount;

            // The due date is i months after StartDate. When MonthlyPaymentDay is 1–28, the day is
            // replaced and the time reset to midnight in the same offset. Capping at 28 keeps the
            // date valid in every month. Otherwise AddMonths keeps the start day and clamps it to
            // the month's last day.
            var dueDate = loan.StartDate.AddMonths(i);
            if (loan.MonthlyPaymentDay > 0 && loan.MonthlyPaymentDay <= 28)
                dueDate = new DateTimeOffset(dueDate.Year, dueDate.Month, loan.MonthlyPaymentDay, 0, 0, 0, dueDate.Offset);

            schedules.Add(new LoanRepaymentSchedule
            {
                VehicleLoanId = loan.Id,
                PeriodNumber = i,
                DueDate = dueDate,
                PrincipalAmount = principalAmount,
                InterestAmount = interestAmount,
                InterestRate = annualRate,
                TotalAmount = principalAmount + interestAmount,
                RemainingBalance = Math.Max(0, remaining),
                Status = LoanPaymentStatus.Pending,
                CreatedBy = loan.CreatedBy,
                CreatedByUserName = loan.CreatedByUserName,
            });
        }

        await _scheduleRepository.InsertManyAsync(schedules);
    }

    /// <summary>
    /// Keeps Paid and Late rows, removes Pending and Unpaid rows outright, and rebuilds the rest of
    /// the term from the stored interest periods. Example: a 1,200 loan over 12 months with periods
    /// 1–3 paid at 100 each leaves 900 over 9 periods, so new rows 4–12 carry 100 each.
    /// </summary>
    private async Task RegenerateSchedule(int vehicleLoanId)
    {
        var loan = await _repository.Query()
            .Include(x => x.RepaymentSchedules.Where(s => !s.IsDeleted))
            .Include(x => x.InterestPeriods.Where(p => !p.IsDeleted))
            .FirstOrDefaultAsync(x => x.Id == vehicleLoanId);

        if (loan == null) return;

        var paidSchedules = loan.RepaymentSchedules
            .Where(x => x.Status == LoanPaymentStatus.Paid || x.Status == LoanPaymentStatus.Late)
            .OrderBy(x => x.PeriodNumber)
            .ToList();

        var unpaidSchedules = loan.RepaymentSchedules
            .Where(x => x.Status == LoanPaymentStatus.Pending || x.Status == LoanPaymentStatus.Unpaid)
            .ToList();

        if (unpaidSchedules.Any())
        {
            // Hard delete unpaid records before recreating them
            await _scheduleRepository.RemoveAsync(unpaidSchedules);
        }

        var paidPrincipal = paidSchedules.Sum(x => x.PrincipalAmount);
        // Remaining principal subtracts the scheduled PrincipalAmount of paid rows, not the
        // ActualPrincipalAmount recorded at payment.
        var remainingPrincipal = loan.LoanAmount - paidPrincipal;
        var lastPaidPeriod = paidSchedules.Any() ? paidSchedules.Max(x => x.PeriodNumber) : 0;
        var remainingPeriods = loan.TermMonths - lastPaidPeriod;

        // Nothing is rebuilt once the term is used up or the principal is covered, and the loan
        // totals are not recomputed on this path.
        if (remainingPeriods <= 0 || remainingPrincipal <= 0)
            return;

        var monthlyPrincipal = Math.Round(remainingPrincipal / remainingPeriods, 0);
        var schedules = new List<LoanRepaymentSchedule>();

        for (var i = 1; i <= remainingPeriods; i++)
        {
            var periodNumber = lastPaidPeriod + i;
            var annualRate = GetInterestRateForPeriod(loan, periodNumber);
            var monthlyRate = annualRate / 100m / 12m;
            var interestAmount = Math.Round(remainingPrincipal * monthlyRate, 0);
            var principalAmount = i == remainingPeriods ? remainingPrincipal : monthlyPrincipal;
            remainingPrincipal -= principalAmount;

            var dueDate = loan.StartDate.AddMonths(periodNumber);
            if (loan.MonthlyPaymentDay > 0 && loan.MonthlyPaymentDay <= 28)
                dueDate = new DateTimeOffset(dueDate.Year, dueDate.Month, loan.MonthlyPaymentDay, 0, 0, 0, dueDate.Offset);

            schedules.Add(new LoanRepaymentSchedule
            {
                VehicleLoanId = vehicleLoanId,
                PeriodNumber = periodNumber,
                DueDate = dueDate,
                PrincipalAmount = principalAmount,
                InterestAmount = interestAmount,
                InterestRate = annualRate,
                TotalAmount = principalAmount + interestAmount,
                RemainingBalance = Math.Max(0, remainingPrincipal),
                Status = LoanPaymentStatus.Pending,
                CreatedBy = loan.CreatedBy,
                CreatedByUserName = loan.CreatedByUserName,
            });
        }

        await _scheduleRepository.InsertManyAsync(schedules);

        // Recomputes the loan's paid totals and balance from the saved rows.
        await UpdateLoanBalance(vehicleLoanId);
    }

    /// <summary>
    /// Same rebuild as RegenerateSchedule, except the rates come from the submitted period models.
    /// The loan totals are also set on the passed, already-tracked entity instead of being
    /// reloaded.
    /// </summary>
    private async Task RegenerateScheduleForUpdate(VehicleLoan loan, List<LoanInterestPeriodModel>? interestPeriodModels)
    {
        var allSchedules = await _scheduleRepository.Query()
            .Where(x => x.VehicleLoanId == loan.Id)
            .OrderBy(x => x.PeriodNumber)
            .ToListAsync();

        var paidSchedules = allSchedules
            .Where(x => x.Status == LoanPaymentStatus.Paid || x.Status == LoanPaymentStatus.Late)
            .OrderBy(x => x.PeriodNumber)
            .ToList();

        var unpaidSchedules = allSchedules
            .Where(x => x.Status == LoanPaymentStatus.Pending || x.Status == LoanPaymentStatus.Unpaid)
            .ToList();

        if (unpaidSchedules.Any())
        {
            await _scheduleRepository.RemoveAsync(unpaidSchedules);
        }

        var paidPrincipal = paidSchedules.Sum(x => x.PrincipalAmount);
        var remainingPrincipal = loan.LoanAmount - paidPrincipal;
        var lastPaidPeriod = paidSchedules.Any() ? paidSchedules.Max(x => x.PeriodNumber) : 0;
        var remainingPeriods = loan.TermMonths - lastPaidPeriod;

        if (remainingPeriods <= 0 || remainingPrincipal <= 0)
            return;

        var monthlyPrincipal = Math.Round(remainingPrincipal / remainingPeriods, 0);
        var schedules = new List<LoanRepaymentSchedule>();

        // Use the passed-in interestPeriodModels directly (user just saved them)
        var periods = interestPeriodModels?.OrderBy(p => p.FromMonth).ToList();

        for (var i = 1; i <= remainingPeriods; i++)
        {
            var periodNumber = lastPaidPeriod + i;

            // Find applicable interest rate from modified periods
            var annualRate = loan.InterestRate;
            if (periods != null && periods.Any())
            {
                var period = periods.FirstOrDefault(p => periodNumber >= p.FromMonth && periodNumber <= p.ToMonth);
                if (period != null)
                    annualRate = period.AnnualInterestRate;
            }

            var monthlyRate = annualRate / 100m / 12m;
            var interestAmount = Math.Round(remainingPrincipal * monthlyRate, 0);
            var principalAmount = i == remainingPeriods ? remainingPrincipal : monthlyPrincipal;
            remainingPrincipal -= principalAmount;

            var dueDate = loan.StartDate.AddMonths(periodNumber);
            if (loan.MonthlyPaymentDay > 0 && loan.MonthlyPaymentDay <= 28)
                dueDate = new DateTimeOffset(dueDate.Year, dueDate.Month, loan.MonthlyPaymentDay, 0, 0, 0, dueDate.Offset);

            schedules.Add(new LoanRepaymentSchedule
            {
                VehicleLoanId = loan.Id,
                PeriodNumber = periodNumber,
                DueDate = dueDate,
                PrincipalAmount = principalAmount,
                InterestAmount = interestAmount,
                InterestRate = annualRate, // Store period-specific rate for analysis
                TotalAmount = principalAmount + interestAmount,
                RemainingBalance = Math.Max(0, remainingPrincipal),
                Status = LoanPaymentStatus.Pending,
                CreatedBy = loan.CreatedBy,
                CreatedByUserName = loan.CreatedByUserName,
            });
        }

        if (schedules.Any())
        {
            await _scheduleRepository.InsertManyAsync(schedules);
        }

        // Update loan balance
        loan.TotalPrincipalPaid = paidSchedules.Sum(x => x.PrincipalAmount);
        loan.TotalInterestPaid = paidSchedules.Sum(x => x.InterestAmount);
        loan.CurrentPrincipalBalance = loan.LoanAmount - loan.TotalPrincipalPaid;
        if (loan.CurrentPrincipalBalance <= 0)
        {
            loan.CurrentPrincipalBalance = 0;
            loan.Status = VehicleLoanStatus.Completed;
        }

        await _repository.UpdateAsync(loan);
    }

    /// <summary>
    /// Totals come from the scheduled PrincipalAmount and InterestAmount of Paid and Late rows.
    /// Example: a 1,000 loan with paid rows of 333 and 333 has a balance of 334. A balance at or
    /// below zero is stored as 0 and the loan becomes Completed. Nothing here moves a loan back to
    /// Active.
    /// </summary>
    private async Task UpdateLoanBalance(int vehicleLoanId)
    {
        var loan = await _repository.Query()
            .Include(x => x.RepaymentSchedules.Where(s => !s.IsDeleted))
            .FirstOrDefaultAsync(x => x.Id == vehicleLoanId);

        if (loan == null) return;

        var paidSchedules = loan.RepaymentSchedules
            .Where(x => x.Status == LoanPaymentStatus.Paid || x.Status == LoanPaymentStatus.Late)
            .ToList();

        loan.TotalPrincipalPaid = paidSchedules.Sum(x => x.PrincipalAmount);
        loan.TotalInterestPaid = paidSchedules.Sum(x => x.InterestAmount);
        loan.CurrentPrincipalBalance = loan.LoanAmount - loan.TotalPrincipalPaid;

        if (loan.CurrentPrincipalBalance <= 0)
        {
            loan.CurrentPrincipalBalance = 0;
            loan.Status = VehicleLoanStatus.Completed;
        }

        await _repository.UpdateAsync(loan);
    }

    /// <summary>
    /// Rejects an empty file before uploading. The URL returned by the media service is stored as
    /// FilePath, and null notes are stored as an empty string.
    /// </summary>
    public async Task<BaseResult> UploadDocument(int vehicleLoanId, IFormFile file, VehicleLoanDocumentType documentType, string? notes)
    {
        var loan = await _repository.GetByIdAsync(vehicleLoanId);
        if (loan == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy hợp đồng vay" };

        if (file == null || file.Length == 0)
            return new BaseResult { Result = Result.Error, Message = "Không có file được upload" };

        var uploadResult = await _mediaService.UploadMediaAsync(file);
        if (uploadResult == null || string.IsNullOrEmpty(uploadResult.Url))
            return new BaseResult { Result = Result.Error, Message = "Lỗi khi upload file" };

        var document = new VehicleLoanDocument
        {
            VehicleLoanId = vehicleLoanId,
            FileName = file.FileName,
            FilePath = uploadResult.Url,
            FileSize = file.Length,
            DocumentType = documentType,
            Notes = notes ?? string.Empty
        };

        await _documentRepository.InsertAsync(document);

        return new BaseResult 
        { 
            Result = Result.Success, 
            Message = "Upload tài liệu thành công"
        };
    }

    /// <summary>
    /// Newest first. FileUrl and FilePath both carry the stored URL, and a missing CreatedTime is
    /// reported as DateTimeOffset.MinValue.
    /// </summary>
    public async Task<List<VehicleLoanDocumentItem>> GetDocuments(int vehicleLoanId)
    {
        var documents = await _documentRepository.Query()
            .Where(x => x.VehicleLoanId == vehicleLoanId && !x.IsDeleted)
            .OrderByDescending(x => x.CreatedTime)
            .Select(x => new VehicleLoanDocumentItem
            {
                Id = x.Id,
                VehicleLoanId = x.VehicleLoanId,
                FileName = x.FileName,
                FilePath = x.FilePath,
                FileUrl = x.FilePath,
                FileSize = x.FileSize,
                DocumentType = x.DocumentType,
                DocumentTypeName = GetDocumentTypeName(x.DocumentType),
                Notes = x.Notes,
                CreatedTime = x.CreatedTime ?? DateTimeOffset.MinValue,
            })
            .ToListAsync();

        return documents;
    }

    /// <summary>
    /// Only the database row is flagged. Nothing here asks the media service to remove the uploaded
    /// file.
    /// </summary>
    public async Task<BaseResult> DeleteDocument(int documentId)
    {
        var document = await _documentRepository.GetByIdAsync(documentId);
        if (document == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy tài liệu" };

        // Soft delete from database
        document.IsDeleted = true;
        await _documentRepository.UpdateAsync(document);

        return new BaseResult { Result = Result.Success, Message = "Xóa tài liệu thành công" };
    }

    /// <summary>
    /// Any value not listed gets the same label as Other.
    /// </summary>
    private static string GetDocumentTypeName(VehicleLoanDocumentType type)
    {
        return type switch
        {
            VehicleLoanDocumentType.LoanContract => "Hợp đồng vay",
            VehicleLoanDocumentType.TruckRegistration => "Giấy đăng ký xe",
            VehicleLoanDocumentType.InsuranceCertificate => "Bảo hiểm",
            VehicleLoanDocumentType.PurchaseInvoice => "Hóa đơn mua xe",
            VehicleLoanDocumentType.Other => "Khác",
            _ => "Khác"
        };
    }

    // ── Settlement ──

    public async Task<LoanSettlementItem?> GetSettlement(int vehicleLoanId)
    {
        var settlement = await _settlementRepository.Query()
            .Include(x => x.Fees.Where(f => !f.IsDeleted))
            .FirstOrDefaultAsync(x => x.VehicleLoanId == vehicleLoanId && !x.IsDeleted);

        if (settlement == null) return null;

        var item = settlement.ToItem();

        // Enrich fees with expense statuses
        var expenseIds = item.Fees
            .Where(f => f.ExpenseId.HasValue)
            .Select(f => f.ExpenseId!.Value)
            .ToList();

        if (expenseIds.Any())
        {
            var expenses = await _expenseRepository.Query()
                .Where(e => expenseIds.Contains(e.Id))
                .Select(e => new { e.Id, e.Status, e.PaymentsDate })
                .ToListAsync();

            foreach (var fee in item.Fees)
            {
                if (fee.ExpenseId.HasValue)
                {
                    var exp = expenses.FirstOrDefault(e => e.Id == fee.ExpenseId.Value);
                    if (exp != null)
                    {
                        fee.ExpenseStatus = (int)exp.Status;
                        fee.ExpenseStatusName = exp.Status switch
                        {
                            ExpenseStatus.Pending => "Chờ duyệt",
                            ExpenseStatus.Approved => "Đã duyệt",
                            ExpenseStatus.Rejected => "Từ chối",
                            ExpenseStatus.Paid => "Đã thanh toán",
                            _ => "—"
                        };
                        if (exp.Status == ExpenseStatus.Paid && exp.PaymentsDate.HasValue)
                        {
                            fee.PaidDate = exp.PaymentsDate;
                        }
                    }
                }
            }
        }

        return item;
    }

    /// <summary>
    /// Works only on Active loans. The first call creates the settlement and an automatic principal
    /// fee. Later calls update the settlement's date and notes. Both then sync fees from the model
    /// and recompute the total.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdateSettlement(LoanSettlementModel model)
    {
        var loan = await _repository.Query()
            .Include(x => x.Settlement)
            .FirstOrDefaultAsync(x => x.Id == model.VehicleLoanId && !x.IsDeleted);

        if (loan == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy hợp đồng vay" };

        if (loan.Status != VehicleLoanStatus.Active)
            return new BaseResult { Result = Result.Error, Message = "Chỉ có thể tất toán hợp đồng đang hoạt động" };

        var loanDesc = $"{loan.ContractNumber} - {loan.BankName}";

        var isNew = false;
        var settlement = await _settlementRepository.Query()
            .Include(x => x.Fees.Where(f => !f.IsDeleted))
            .FirstOrDefaultAsync(x => x.VehicleLoanId == model.VehicleLoanId && !x.IsDeleted);

        if (settlement == null)
        {
            isNew = true;
            // PrincipalBalanceAtSettlement is a snapshot taken only when the settlement is
            // created; later updates do not refresh it.
            settlement = new LoanSettlement
            {
                VehicleLoanId = model.VehicleLoanId,
                SettlementDate = model.SettlementDate,
                PrincipalBalanceAtSettlement = loan.CurrentPrincipalBalance,
                Status = LoanSettlementStatus.Pending,
                Notes = model.Notes,
                CreatedBy = model.UpdatedBy,
                CreatedByUserName = model.UpdatedByUserName,
            };

            // Inserted first so the principal fee below can use settlement.Id.
            await _settlementRepository.InsertAsync(settlement);

            // Auto-generate principal fee
            if (loan.CurrentPrincipalBalance > 0)
            {
                // The fee is the loan's whole outstanding principal, starts Pending and uses
                // CashSalary. A zero balance creates no principal fee.
                var principalFee = new LoanSettlementFee
                {
                    LoanSettlementId = settlement.Id,
                    FeeName = "Dư nợ gốc còn lại",
                    Description = $"Trả nốt dư nợ gốc - {loanDesc}",
                    Amount = loan.CurrentPrincipalBalance,
                    PaymentStatus = SettlementFeePaymentStatus.Pending,
                    PaymentMethod = SettlementPaymentMethod.CashSalary,
                    CreatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName
                };
                await _settlementFeeRepository.InsertAsync(principalFee);
            }
        }
        else
        {
            // Update settlement
            settlement.SettlementDate = model.SettlementDate;
            settlement.Notes = model.Notes;
            settlement.UpdatedBy = model.UpdatedBy;
            settlement.UpdatedByUserName = model.UpdatedByUserName;
        }

        // Sync fees: delete removed, update existing, create new
        var existingFeeIds = settlement.Fees?.Where(f => !f.IsDeleted).Select(f => f.Id).ToList() ?? [];
        var modelFeeIds = model.Fees?.Where(f => f.Id > 0).Select(f => f.Id).ToList() ?? [];

        // Delete removed fees (except the principal fee and approved fees)
        var feesToRemove = settlement.Fees?.Where(f => !f.IsDeleted && !modelFeeIds.Contains(f.Id)).ToList() ?? [];
        foreach (var fee in feesToRemove)
        {
            if (fee.FeeName != "Dư nợ gốc còn lại" && fee.PaymentStatus != SettlementFeePaymentStatus.Approved)
            {
                fee.IsDeleted = true;
                await _settlementFeeRepository.UpdateAsync(fee);
            }
        }

        // Update/insert fees
        if (model.Fees != null)
        {
            foreach (var feeModel in model.Fees)
            {
                if (feeModel.Id > 0)
                {
                    var existingFee = settlement.Fees?.FirstOrDefault(f => f.Id == feeModel.Id && !f.IsDeleted);
                    // Only Pending fees take edits, and changes to an approved fee are skipped.
                    // Bank account details are kept only for BankTransfer and cleared for other
                    // methods.
                    if (existingFee != null && existingFee.PaymentStatus == SettlementFeePaymentStatus.Pending)
                    {
                        existingFee.FeeName = feeModel.FeeName;
                        existingFee.Description = feeModel.Description;
                        existingFee.Amount = feeModel.Amount;
                        existingFee.PaymentMethod = feeModel.PaymentMethod;
                        existingFee.BankAccountNumber = feeModel.PaymentMethod == SettlementPaymentMethod.BankTransfer ? feeModel.BankAccountNumber : null;
                        existingFee.BankAccountHolderName = feeModel.PaymentMethod == SettlementPaymentMethod.BankTransfer ? feeModel.BankAccountHolderName : null;
                        existingFee.BankName = feeModel.PaymentMethod == SettlementPaymentMethod.BankTransfer ? feeModel.BankName : null;
                        existingFee.Notes = feeModel.Notes;
                        existingFee.UpdatedBy = model.UpdatedBy;
                        existingFee.UpdatedByUserName = model.UpdatedByUserName;
                        await _settlementFeeRepository.UpdateAsync(existingFee);
                    }
                }
                else
                {
                    // New fees always start Pending, whatever the model says.
                    var newFee = new LoanSettlementFee
                    {
                        LoanSettlementId = settlement.Id,
                        FeeName = feeModel.FeeName,
                        Description = feeModel.Description,
                        Amount = feeModel.Amount,
                        PaymentStatus = SettlementFeePaymentStatus.Pending,
                        PaymentMethod = feeModel.PaymentMethod,
                        BankAccountNumber = feeModel.PaymentMethod == SettlementPaymentMethod.BankTransfer ? feeModel.BankAccountNumber : null,
                        BankAccountHolderName = feeModel.PaymentMethod == SettlementPaymentMethod.BankTransfer ? feeModel.BankAccountHolderName : null,
                        BankName = feeModel.PaymentMethod == SettlementPaymentMethod.BankTransfer ? feeModel.BankName : null,
                        Notes = feeModel.Notes,
                        CreatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName
                    };
                    await _settlementFeeRepository.InsertAsync(newFee);
                }
            }
        }

        // Recalculate total
        var fees = await _settlementFeeRepository.Query()
            .Where(f => f.LoanSettlementId == settlement.Id && !f.IsDeleted)
            .ToListAsync();
        settlement.TotalSettlementAmount = fees.Sum(f => f.Amount);

        await _settlementRepository.UpdateAsync(settlement);

        return new BaseResult
        {
            Result = Result.Success,
            Message = isNew ? "Tạo tất toán thành công" : "Cập nhật tất toán thành công"
        };
    }

    /// <summary>
    /// Approval creates a Pending expense for the fee amount, links it to the fee and marks the fee
    /// Approved. The fee counts as paid in Search and CompleteSettlement only after that expense
    /// reaches Paid.
    /// </summary>
    public async Task<BaseResult> ApproveSettlementFee(PaySettlementFeeModel model)
    {
        var fee = await _settlementFeeRepository.Query()
            .Include(f => f.LoanSettlement).ThenInclude(s => s.VehicleLoan)
            .FirstOrDefaultAsync(f => f.Id == model.FeeId && !f.IsDeleted);

        if (fee == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy khoản phí" };

        if (fee.PaymentStatus == SettlementFeePaymentStatus.Approved)
            return new BaseResult { Result = Result.Error, Message = "Khoản phí đã được duyệt" };

        var currentUser = new CurrentUser { UserId = model.UpdatedBy, UserName = model.UpdatedByUserName };
        var loan = fee.LoanSettlement.VehicleLoan;
        var loanDesc = $"{loan.ContractNumber} - {loan.BankName}";

        // Create an Expense to record the payment
        var categoryIdStr = await _appConfigService.GetConfigValueAsync("Expense.LoanSettlementCategoryId");
        // A missing, non-numeric or non-positive config value falls back to the fixed category id.
        if (!int.TryParse(categoryIdStr, out var categoryId) || categoryId <= 0)
            categoryId = 30; // Fallback

        // This exact description is also the key used below to find the expense just created.
        var expenseDesc = $"Thanh toán {fee.FeeName.ToLower()}-{loanDesc}";
        var expense = new Soldevel.BackEnd.Infrastructures.DTO.Models.Finances.ExpenseModel
        {
            Id = Guid.Empty,
            Description = expenseDesc,
            Amount = fee.Amount,
            ExpenseCategoryId = categoryId,
            Status = ExpenseStatus.Pending,
            PaymentMethod = fee.PaymentMethod == SettlementPaymentMethod.CashSalary
                ? ExpensePaymentMethod.BankTransfer
                : ExpensePaymentMethod.BankTransfer
        };

        var expenseResult = await _expenseService.CreateOrUpdate(expense, currentUser);
        // When expense creation fails, the fee is left unchanged.
        if (expenseResult.Result != Result.Success)
            return new BaseResult { Result = Result.Error, Message = $"Lỗi khi tạo chi phí: {expenseResult.Message}" };

        // Find the created expense by matching recently created record
        var createdExpense = await _expenseRepository.Query()
            .Where(e => e.Description == expenseDesc && e.Amount == fee.Amount
                && e.CreatedBy == currentUser.UserId && !e.IsDeleted)
            .OrderByDescending(e => e.CreatedTime)
            .FirstOrDefaultAsync();

        fee.PaymentStatus = SettlementFeePaymentStatus.Approved;
        fee.ExpenseId = createdExpense?.Id;
        fee.Notes = !string.IsNullOrEmpty(model.Notes) ? model.Notes : fee.Notes;
        fee.UpdatedBy = model.UpdatedBy;
        fee.UpdatedByUserName = model.UpdatedByUserName;
        await _settlementFeeRepository.UpdateAsync(fee);

        return new BaseResult
        {
            Result = Result.Success,
            Message = $"Duyệt phí \"{fee.FeeName}\" thành công. Chi phí đã được tạo."
        };
    }

    /// <summary>
    /// Undoes an approval while the linked expense is still unpaid. The expense is marked Rejected
    /// rather than deleted, and the fee goes back to Pending with no link. If the expense row is
    /// not found, the fee is still reverted.
    /// </summary>
    public async Task<BaseResult> UnapproveSettlementFee(PaySettlementFeeModel model)
    {
        var fee = await _settlementFeeRepository.Query()
            .FirstOrDefaultAsync(f => f.Id == model.FeeId && !f.IsDeleted);

        if (fee == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy khoản phí" };

        if (fee.PaymentStatus != SettlementFeePaymentStatus.Approved)
            return new BaseResult { Result = Result.Error, Message = "Khoản phí chưa được duyệt" };

        // Reject related Expense if exists
        var currentUser = new CurrentUser { UserId = model.UpdatedBy, UserName = model.UpdatedByUserName };
        if (fee.ExpenseId.HasValue)
        {
            var expense = await _expenseRepository.Query().FirstOrDefaultAsync(e => e.Id == fee.ExpenseId.Value);
            if (expense != null)
            {
                // Don't allow unapproving if expense is already Paid
                if (expense.Status == ExpenseStatus.Paid)
                    return new BaseResult { Result = Result.Error, Message = "Không thể bỏ duyệt — chi phí đã được thanh toán" };

                // Mark expense as Rejected (soft-reject)
                expense.Status = ExpenseStatus.Rejected;
                expense.RejectReason = "Bỏ duyệt phí tất toán";
                expense.UpdatedBy = model.UpdatedBy;
                expense.UpdatedByUserName = model.UpdatedByUserName;
                await _expenseRepository.UpdateAsync(expense);
            }
        }

        // Revert fee to Pending so user can edit it
        fee.PaymentStatus = SettlementFeePaymentStatus.Pending;
        fee.ExpenseId = null;
        fee.Notes = !string.IsNullOrEmpty(model.Notes) ? model.Notes : fee.Notes;
        fee.UpdatedBy = model.UpdatedBy;
        fee.UpdatedByUserName = model.UpdatedByUserName;
        await _settlementFeeRepository.UpdateAsync(fee);

        return new BaseResult
        {
            Result = Result.Success,
            Message = $"Bỏ duyệt phí \"{fee.FeeName}\" thành công"
        };
    }

    /// <summary>
    /// Only non-approved fees can be deleted. Unlike the fee sync in CreateOrUpdateSettlement, this
    /// does not protect the principal fee by name. A linked expense is deleted through the expense
    /// service as user 0 named System, and the settlement total is then recomputed from the
    /// remaining fees.
    /// </summary>
    public async Task<BaseResult> DeleteSettlementFee(int feeId)
    {
        var fee = await _settlementFeeRepository.Query()
            .FirstOrDefaultAsync(f => f.Id == feeId && !f.IsDeleted);

        if (fee == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy khoản phí" };

        // Don't allow deleting approved fees
        if (fee.PaymentStatus == SettlementFeePaymentStatus.Approved)
            return new BaseResult { Result = Result.Error, Message = "Không thể xóa khoản phí đã duyệt. Hãy bỏ duyệt trước." };

        fee.IsDeleted = true;
        await _settlementFeeRepository.UpdateAsync(fee);

        // Clean up from Expense if linked
        if (fee.ExpenseId.HasValue)
        {
            await _expenseService.Delete(fee.ExpenseId.Value, new Lada.Framework.Infrastructures.CurrentUser { UserId = 0, UserName = "System" });
        }

        // Recalculate total
        var settlement = await _settlementRepository.Query()
            .FirstOrDefaultAsync(s => s.Id == fee.LoanSettlementId && !s.IsDeleted);
        if (settlement != null)
        {
            var fees = await _settlementFeeRepository.Query()
                .Where(f => f.LoanSettlementId == settlement.Id && !f.IsDeleted)
                .ToListAsync();
            settlement.TotalSettlementAmount = fees.Sum(f => f.Amount);
            await _settlementRepository.UpdateAsync(settlement);
        }

        return new BaseResult { Result = Result.Success, Message = "Xóa khoản phí thành công" };
    }

    /// <summary>
    /// Requires every fee to be approved and every linked expense to be Paid. A settlement with no
    /// fees passes both checks. On success the settlement and loan become Completed, the balance is
    /// set to zero, and the loan's Pending and Unpaid schedule rows are soft-deleted while paid
    /// rows stay.
    /// </summary>
    public async Task<BaseResult> CompleteSettlement(int vehicleLoanId)
    {
        var loan = await _repository.Query()
            .Include(x => x.RepaymentSchedules.Where(s => !s.IsDeleted))
            .FirstOrDefaultAsync(x => x.Id == vehicleLoanId && !x.IsDeleted);

        if (loan == null)
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy hợp đồng vay" };

        var settlement = await _settlementRepository.Query()
            .Include(x => x.Fees.Where(f => !f.IsDeleted))
            .FirstOrDefaultAsync(x => x.VehicleLoanId == vehicleLoanId && !x.IsDeleted);

        if (settlement == null)
            return new BaseResult { Result = Result.Error, Message = "Chưa có thông tin tất toán" };

        // All fees must be approved
        var pendingFees = settlement.Fees.Where(f => f.PaymentStatus != SettlementFeePaymentStatus.Approved).ToList();
        if (pendingFees.Any())
            return new BaseResult { Result = Result.Error, Message = "Vẫn còn khoản phí chưa duyệt" };

        // Check all linked expenses are Paid
        var expenseIds = settlement.Fees.Where(f => f.ExpenseId.HasValue).Select(f => f.ExpenseId!.Value).ToList();
        if (expenseIds.Any())
        {
            var hasUnpaidExpenses = await _expenseRepository.Query()
                .Where(e => expenseIds.Contains(e.Id) && e.Status != ExpenseStatus.Paid)
                .AnyAsync();
            if (hasUnpaidExpenses)
                return new BaseResult { Result = Result.Error, Message = "Vẫn còn chi phí chưa được thanh toán" };
        }

        // Mark settlement as completed
        settlement.Status = LoanSettlementStatus.Completed;
        await _settlementRepository.UpdateAsync(settlement);

        // Mark loan as settled
        loan.Status = VehicleLoanStatus.Completed;
        loan.CurrentPrincipalBalance = 0;
        await _repository.UpdateAsync(loan);

        // Mark remaining pending repayment schedules as not needed
        var pendingSchedules = loan.RepaymentSchedules
            .Where(s => s.Status == LoanPaymentStatus.Pending || s.Status == LoanPaymentStatus.Unpaid)
            .ToList();
        foreach (var schedule in pendingSchedules)
        {
            schedule.IsDeleted = true;
            await _scheduleRepository.UpdateAsync(schedule);
        }

        return new BaseResult { Result = Result.Success, Message = "Tất toán khoản vay thành công" };
    }

    /// <summary>
    /// Refused once the settlement is completed or any approved fee's expense is Paid. Otherwise
    /// every fee is soft-deleted and its linked expense deleted as System. The settlement becomes
    /// Cancelled and IsDeleted, so the loan lookups that skip deleted settlements no longer find it
    /// and a new one can be created.
    /// </summary>
    public async Task<BaseResult> CancelSettlement(int vehicleLoanId)
    {
        var settlement = await _settlementRepository.Query()
            .Include(x => x.Fees.Where(f => !f.IsDeleted))
            .FirstOrDefaultAsync(x => x.VehicleLoanId == vehicleLoanId && !x.IsDeleted);

        if (settlement == null)
            return new BaseResult { Result = Result.Error, Message = "Chưa có thông tin tất toán" };

        if (settlement.Status == LoanSettlementStatus.Completed)
            return new BaseResult { Result = Result.Error, Message = "Không thể hủy tất toán đã hoàn tất" };

        // Check that linked Expenses are not already Paid
        var approvedFeeExpenseIds = settlement.Fees
            .Where(f => f.PaymentStatus == SettlementFeePaymentStatus.Approved && f.ExpenseId.HasValue)
            .Select(f => f.ExpenseId!.Value)
            .ToList();

        if (approvedFeeExpenseIds.Any())
        {
            var hasPaidExpenses = await _expenseRepository.Query()
                .Where(e => approvedFeeExpenseIds.Contains(e.Id) && e.Status == ExpenseStatus.Paid)
                .AnyAsync();
            if (hasPaidExpenses)
                return new BaseResult { Result = Result.Error, Message = "Không thể hủy: có chi phí đã được thanh toán" };
        }

        // Soft-delete all fees and their linked expenses
        foreach (var fee in settlement.Fees.Where(f => !f.IsDeleted))
        {
            fee.IsDeleted = true;
            await _settlementFeeRepository.UpdateAsync(fee);

            if (fee.ExpenseId.HasValue)
            {
                await _expenseService.Delete(fee.ExpenseId.Value, new CurrentUser { UserId = 0, UserName = "System" });
            }
        }

        // Mark settlement as cancelled
        settlement.Status = LoanSettlementStatus.Cancelled;
        settlement.IsDeleted = true;
        await _settlementRepository.UpdateAsync(settlement);

        return new BaseResult { Result = Result.Success, Message = "Hủy tất toán thành công" };
    }
}

/*
 * Calculates, stores and advances monthly employee payroll records through their statuses: Draft,
 * PendingConfirmation, then Confirmed or Rejected, and Paid once the linked expense is paid.
 * CreatePayrollAsync and CalculateExpectedAsync load the salary configs that overlap the month.
 * They pass them to BuildPayrollRecord when there is one config, or to
 * BuildPayrollRecordMultiConfig when there are several. These builders turn attendance, paid
 * leave, fuel refills, order revenue, adjustments and user preferences into gross pay, tax,
 * deductions and net pay. ConfirmPayrollAsync runs inside a transaction: it records the deposit
 * and advance, creates a pending Expense and locks the month's fuel refills, and editing a
 * confirmed record reverses these steps. The read methods promote records to Paid when their
 * expense is paid, before returning them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Domains.Finance;

using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public class PayrollService : IPayrollService
    {
        /// <summary>
        /// Payroll records are the central entity. Every lifecycle method reads or writes through
        /// this repository, and SearchAsync and the Get methods also write status promotions back
        /// through it.
        /// </summary>
        private readonly IRepository<EmployeePayrollRecord> _payrollRepo;
        private readonly IRepository<Attendance> _attendanceRepo;
        private readonly IRepository<EmployeeSalaryConfig> _salaryConfigRepo;
        private readonly IRepository<PayrollAdjustment> _adjustmentRepo;
        private readonly IRepository<OrderFin> _orderFinRepo;
        private readonly IRepository<FuelRefill> _fuelRefillRepo;
        /// <summary>
        /// User preferences supply the salary advance, the responsibility deposit limit, the amount
        /// already paid, the monthly installment, and the ManagerId used to find a leader's team
        /// members.
        /// </summary>
        private readonly IRepository<UserPreference> _userPrefRepo;
        /// <summary>
        /// Agencies whose ManagerId is a given leader define that leader's branch in
        /// GetBranchMemberIdsAsync.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Categories.Agency> _agencyRepo;
        private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepo;
        private readonly IHrPermissionMappingService _hrPermissionMappingService;
        private readonly IExpenseService _expenseService;
        private readonly IRepository<Expense> _expenseRepo;
        private readonly IRepository<UserBankAccount> _bankAccountRepo;
        private readonly IRepository<Lada.Framework.Data.Domains.Finance.ExpenseCategory> _expenseCategoryRepo;
        private readonly IAppConfigService _appConfigService;
        private readonly IRepository<LeaveRequest> _leaveRequestRepo;
        /// <summary>
        /// Records a confirmed payroll's deposit and advance settlement, and reverts them when a
        /// confirmed record is edited.
        /// </summary>
        private readonly IDepositService _depositService;
        /// <summary>
        /// Other deductions are stored as separate rows keyed by PayrollId. An update always
        /// deletes all of them and inserts the new set.
        /// </summary>
        private readonly IRepository<SalaryOtherDeduction> _deductionRepo;

        /// <summary>
        /// Stores the injected repositories and services. Nothing is loaded or checked at
        /// construction.
        /// </summary>
        public PayrollService(
            IRepository<EmployeePayrollRecord> payrollRepo,
            IRepository<Attendance> attendanceRepo,
            IRepository<EmployeeSalaryConfig> salaryConfigRepo,
            IRepository<PayrollAdjustment> adjustmentRepo,
            IRepository<OrderFin> orderFinRepo,
            IRepository<FuelRefill> fuelRefillRepo,
            IRepository<UserPreference> userPrefRepo,
            IRepository<Lada.Framework.Data.Domains.Categories.Agency> agencyRepo,
            IUserRepository<Lada.Framework.Data.Domains.Identity.User> userRepo,
            IHrPermissionMappingService hrPermissionMappingService,
            IExpenseService expenseService,
            IRepository<Expense> expenseRepo,
            IRepository<UserBankAccount> bankAccountRepo,
            IRepository<Lada.Framework.Data.Domains.Finance.ExpenseCategory> expenseCategoryRepo,
            IAppConfigService appConfigService,
            IRepository<LeaveRequest> leaveRequestRepo,
            IDepositService depositService,
            IRepository<SalaryOtherDeduction> deductionRepo)
        {
            _payrollRepo = payrollRepo;
            _attendanceRepo = attendanceRepo;
            _salaryConfigRepo = salaryConfigRepo;
            _adjustmentRepo = adjustmentRepo;
            _orderFinRepo = orderFinRepo;
            _fuelRefillRepo = fuelRefillRepo;
            _userPrefRepo = userPrefRepo;
            _agencyRepo = agencyRepo;
            _userRepo = userRepo;
            _hrPermissionMappingService = hrPermissionMappingService;
            _expenseService = expenseService;
            _expenseRepo = expenseRepo;
            _bankAccountRepo = bankAccountRepo;
            _expenseCategoryRepo = expenseCategoryRepo;
            _appConfigService = appConfigService;
            _leaveRequestRepo = leaveRequestRepo;
            _depositService = depositService;
            _deductionRepo = deductionRepo;
        }

        // ==================== SEARCH ====================

        public async Task<SmartTableResult<EmployeePayrollRecordItem>> SearchAsync(SmartTableParam param)
        {
            // Before searching, every Confirmed record whose linked expense is already Paid is
            // promoted to Paid and saved one by one. The status filter and the returned rows
            // therefore reflect payment made on the expense side.
            var autoLockedRecords = await _payrollRepo.Query()
                .Include(p => p.Expense)
                .Where(p => p.Status == PayrollStatus.Confirmed
                    && p.Expense != null
                    && p.Expense.Status == ExpenseStatus.Paid)
                .ToListAsync();
            if (autoLockedRecords.Any())
            {
                foreach (var record in autoLockedRecords)
                {
                    record.Status = PayrollStatus.Paid;
                    record.UpdatedTime = DateTimeOffset.UtcNow;
                    await _payrollRepo.UpdateAsync(record);
                }
            }

            // User and Expense are included because ToItem projects from both. The filters below
            // only narrow this query, and nothing runs until the final paging call.
            var query = _payrollRepo.Query()
                .Include(p => p.User)
                .Include(p => p.Expense)
                .AsQueryable();

            // Filters are read only when the predicate object is a JSON object. Each key is
            // optional, and a value that does not parse as an integer is ignored rather than
            // rejected.
            if (param.Search?.PredicateObject is Newtonsoft.Json.Linq.JObject search)
            {
                if (search.ContainsKey("Keyword"))
                {
                    // The keyword is trimmed, lower-cased and matched as a substring of either
                    // UserName or FullName, so "an" matches any username or full name containing
                    // it. An empty keyword adds no filter.
                    var kw = search["Keyword"]?.ToString()?.Trim().ToLower();
                    if (!string.IsNullOrEmpty(kw))
                        query = query.Where(p => p.User.UserName.ToLower().Contains(kw)
                            || p.User.FullName.ToLower().Contains(kw));
                }
                if (search.ContainsKey("Month"))
                {
                    var m = search["Month"]?.ToString();
                    if (int.TryParse(m, out var month))
                        query = query.Where(p => p.Month == month);
                }
                if (search.ContainsKey("Year"))
                {
                    var y = search["Year"]?.ToString();
                    if (int.TryParse(y, out var year))
                        query = query.Where(p => p.Year == year);
                }
                if (search.ContainsKey("Status"))
                {
                    var s = search["Status"]?.ToString();
                    // Status and SalaryMode are compared as their integer enum values, so the
                    // client must send the numeric code, not the name.
                    if (int.TryParse(s, out var status))
                        query = query.Where(p => (int)p.Status == status);
                }
                if (search.ContainsKey("SalaryMode"))
                {
                    var sm = search["SalaryMode"]?.ToString();
                    if (int.TryParse(sm, out var mode))
                        query = query.Where(p => (int)p.SalaryMode == mode);
                }
            }

            // Replaces whatever sort the caller sent with Year descending. The explicit ordering
            // below also puts later months first within a year.
            param.Sort = new Lada.Framework.DTO.SmartTable.Sort { Predicate = "Year", Reverse = true };

            return await query
                .OrderByDescending(p => p.Year)
                .ThenByDescending(p => p.Month)
                .ToSmartTableResultAsync(param, x => x.ToItem());
        }

        /// <summary>
        /// Brings one loaded record up to date. PayrollStatusRules.Effective receives the stored
        /// status and the linked expense status; if its answer differs from the stored status, the
        /// record is written as Paid with a fresh UTC time. A null record returns at once, so
        /// callers can pass a FirstOrDefault result directly. Expense must be loaded; otherwise the
        /// expense status passed is null.
        /// </summary>
        private async Task SyncRecordStatusIfNeededAsync(EmployeePayrollRecord? record)
        {
            if (record == null) return;

            var effective = PayrollStatusRules.Effective(record.Status, record.Expense?.Status);
            if (effective != record.Status)
            {
                record.Status = PayrollStatus.Paid;
                record.UpdatedTime = DateTimeOffset.UtcNow;
                await _payrollRepo.UpdateAsync(record);
            }
        }

        /// <summary>
        /// List version of the same check. Only records whose effective status differs are written,
        /// each set to Paid and updated on its own. An empty list or an unchanged list causes no
        /// writes.
        /// </summary>
        private async Task SyncRecordsStatusIfNeededAsync(List<EmployeePayrollRecord> records)
        {
            var changed = records
                .Where(r => PayrollStatusRules.Effective(r.Status, r.Expense?.Status) != r.Status)
                .ToList();

            if (changed.Any())
            {
                foreach (var record in changed)
                {
                    record.Status = PayrollStatus.Paid;
                    record.UpdatedTime = DateTimeOffset.UtcNow;
                    await _payrollRepo.UpdateAsync(record);
                }
            }
        }

        /// <summary>
        /// Returns the user's record for one month and year, with deleted other deductions filtered
        /// out of the include. The paid-status sync is applied first, and the result is null when
        /// the period has no record.
        /// </summary>
        public async Task<EmployeePayrollRecordItem?> GetMyPayrollAsync(int userId, int month, int year)
        {
            var record = await _payrollRepo.Query()
                .Include(p => p.User)
                .Include(p => p.Expense)
                .Include(p => p.OtherDeductions.Where(d => !d.IsDeleted))
                .FirstOrDefaultAsync(p => p.UserId == userId && p.Month == month && p.Year == year);
            await SyncRecordStatusIfNeededAsync(record);
            return record?.ToItem();
        }

        /// <summary>
        /// Returns the user's latest record, by year then month, that is waiting for confirmation.
        /// No status sync is applied, since the filter already limits the result to
        /// PendingConfirmation.
        /// </summary>
        public async Task<EmployeePayrollRecordItem?> GetMyPendingPayrollAsync(int userId)
        {
            var record = await _payrollRepo.Query()
                .Include(p => p.User)
                .Include(p => p.Expense)
                .Include(p => p.OtherDeductions.Where(d => !d.IsDeleted))
                .Where(p => p.UserId == userId && p.Status == PayrollStatus.PendingConfirmation)
                .OrderByDescending(p => p.Year)
                .ThenByDescending(p => p.Month)
                .FirstOrDefaultAsync();

            return record?.ToItem();
        }

        /// <summary>
        /// Hard-deletes a record, but only while it is Draft. Any other status, or an unknown Id,
        /// returns Failed and leaves the data unchanged.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(Guid id)
        {
            var record = await _payrollRepo.Query().FirstOrDefaultAsync(p => p.Id == id);
            if (record == null)
                return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy phiếu lương" };
            if (record.Status != PayrollStatus.Draft)
                return new BaseResult { Result = Result.Failed, Message = "Chỉ được xóa phiếu lương ở trạng thái Bản nháp" };

            await _payrollRepo.DeleteAsync(record);
            return new BaseResult { Result = Result.Success, Message = "Xóa phiếu lương thành công" };
        }

        // ==================== CREATE ====================

        public async Task<BaseResult> CreatePayrollAsync(CreatePayrollModel model, CurrentUser currentUser)
        {
            // A non-empty Id means one existing record is edited. Otherwise, new records are built
            // for every selected user. Guid.Empty is treated the same as having no Id.
            if (model.Id != null && model.Id != Guid.Empty)
            {
                // UPDATE existing record
                var existing = await _payrollRepo.Query()
                    .Include(p => p.User)
                    .Include(p => p.Expense)
                    .FirstOrDefaultAsync(p => p.Id == model.Id.Value);

                if (existing == null)
                    return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy phiếu lương" };

                // Guard: paid records cannot be edited
                if (existing.Status == PayrollStatus.Paid || existing.Expense?.Status == ExpenseStatus.Paid)
                    return new BaseResult { Result = Result.Failed, Message = "Phiếu lương đã thanh toán, không thể chỉnh sửa" };

                // Only Draft, Confirmed, or Rejected can be updated
                if (existing.Status != PayrollStatus.Draft && existing.Status != PayrollStatus.Confirmed && existing.Status != PayrollStatus.Rejected)
                    return new BaseResult { Result = Result.Failed, Message = "Chỉ được cập nhật phiếu ở trạng thái Bản nháp, Đã xác nhận hoặc Bị từ chối" };

                // If previously confirmed, cancel the draft expense so a new one can be created later
                if (existing.Status == PayrollStatus.Confirmed && existing.ExpenseId != null)
                {
                    // The pending expense created at confirmation is marked Rejected, with a
                    // reason naming the period, unless it is already Paid. A missing expense row
                    // is skipped.
                    var draftExpense = await _expenseRepo.Query()
                        .FirstOrDefaultAsync(e => e.Id == existing.ExpenseId.Value);
                    if (draftExpense != null && draftExpense.Status != ExpenseStatus.Paid)
                    {
                        draftExpense.Status = ExpenseStatus.Rejected;
                        draftExpense.RejectReason = $"KT sửa lại phiếu lương T{existing.Month}/{existing.Year}";
                        draftExpense.UpdatedBy = currentUser.UserId;
                        draftExpense.UpdatedByUserName = currentUser.UserName;
                        draftExpense.UpdatedTime = DateTimeOffset.UtcNow;
                        await _expenseRepo.UpdateAsync(draftExpense);
                    }
                }
                if (existing.Status == PayrollStatus.Confirmed)
                {
                    // Detach so next confirm creates a fresh expense
                    existing.ExpenseId = null;
                    // Reset confirmed time for fresh confirmation cycle
                    existing.ConfirmedAt = null;
                    // Reverses the deposit and advance recorded at confirmation. It uses the
                    // amounts still stored on the record, which the recalculation below
                    // overwrites, so this call must come first.
                    await _depositService.RevertPayrollAsync(existing.UserId, existing.ResponsibilityDeposit, existing.SalaryAdvance, existing.Id, currentUser);

                    // Releases the fuel refills this record locked at confirmation, so the next
                    // confirmation can count and lock them again.
                    await UnlockFuelRefillsForPayrollAsync(existing.Id, currentUser);
                }

                // Clear RejectedReason when NLĐ was rejected
                if (existing.Status == PayrollStatus.Rejected)
                {
                    // The employee's earlier rejection reason is cleared because the rebuilt
                    // record starts a new confirmation round.
                    existing.RejectedReason = null;
                }

                // Recalculate with updated holiday days
                var configs2 = await GetConfigsForPeriodAsync(existing.UserId, model.Month, model.Year);
                // Configs are looked up for the record's user but for the month and year in the
                // model, so an edit can move the record to another period. If no config overlaps
                // that period, the method returns Failed.
                if (!configs2.Any())
                    return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy cấu hình lương cho kỳ này" };

                EmployeePayrollRecord payroll;
                // One config uses the single-config builder. Several configs in the month, such as
                // a salary change on the 16th, use the pro-rating builder. The built record is
                // never saved; only its figures are copied onto the existing row.
                if (configs2.Count == 1)
                    payroll = await BuildPayrollRecord(configs2[0], model.Month, model.Year, model.HolidayDays, currentUser, model.ManualWorkCredits, model.ManualOvertimeKips, model.AttendanceBonus, model.PerformanceBonus);
                else
                    payroll = await BuildPayrollRecordMultiConfig(configs2, model.Month, model.Year, model.HolidayDays, currentUser, model.ManualWorkCredits, model.ManualOvertimeKips, model.AttendanceBonus, model.PerformanceBonus);

                // Update fields on the existing record
                existing.Month = model.Month;
                existing.Year = model.Year;
                existing.SalaryMode = payroll.SalaryMode;
                existing.HolidayDays = payroll.HolidayDays;
                existing.StandardWorkDays = payroll.StandardWorkDays;
                existing.ActualWorkCredits = payroll.ActualWorkCredits;
                existing.TotalOvertimeKips = payroll.TotalOvertimeKips;
                existing.BaseSalaryAmount = payroll.BaseSalaryAmount;
                existing.OvertimeIncome = payroll.OvertimeIncome;
                existing.FuelIncome = payroll.FuelIncome;
                existing.SalesRevenue = payroll.SalesRevenue;
                existing.SalesCommissionIncome = payroll.SalesCommissionIncome;
                existing.GrossSalesCommissionIncome = payroll.GrossSalesCommissionIncome;
                existing.TeamRevenue = payroll.TeamRevenue;
                existing.TeamCommissionIncome = payroll.TeamCommissionIncome;
                existing.LunchAllowance = payroll.LunchAllowance;
                existing.PhoneAllowance = payroll.PhoneAllowance;
                existing.TransportAllowance = payroll.TransportAllowance;
                existing.AttendanceBonus = payroll.AttendanceBonus;
                existing.PerformanceBonus = payroll.PerformanceBonus;
                existing.TotalBonuses = payroll.TotalBonuses;
                existing.TotalPenalties = payroll.TotalPenalties;
                existing.GrossIncome = payroll.GrossIncome;
                existing.InsuranceBase = payroll.InsuranceBase;
                existing.SocialInsuranceDeduction = payroll.SocialInsuranceDeduction;
                existing.DependentCount = payroll.DependentCount;
                existing.PersonalDeduction = payroll.PersonalDeduction;
                existing.DependentDeduction = payroll.DependentDeduction;
                existing.PitTaxableIncome = payroll.PitTaxableIncome;
                existing.PitAmount = payroll.PitAmount;
                existing.SalaryAdvance = payroll.SalaryAdvance;
                existing.ResponsibilityDeposit = payroll.ResponsibilityDeposit;
                existing.NetIncome = payroll.NetIncome;
                // Every edit returns the record to Draft, so it must be sent for confirmation
                // again before a new expense is created.
                existing.Status = PayrollStatus.Draft;
                existing.UpdatedBy = currentUser.UserId;
                existing.UpdatedByUserName = currentUser.UserName;
                existing.UpdatedTime = DateTimeOffset.UtcNow;

                // The recalculated figures are saved before the deductions are replaced, so they
                // persist even when the model sends no other deductions.
                await _payrollRepo.UpdateAsync(existing);

                // Replace OtherDeductions
                var existingDeductions = await _deductionRepo.Query()
                    .Where(d => d.PayrollId == existing.Id)
                    .ToListAsync();
                // All previous deduction rows of this record are deleted, including any the client
                // did not send back. The model's list becomes the complete new set.
                foreach (var old in existingDeductions)
                    await _deductionRepo.DeleteAsync(old);

                if (model.OtherDeductions?.Any() == true)
                {
                    foreach (var dm in model.OtherDeductions)
                    {
                        // Entries with a blank name are skipped both here and in the total below,
                        // so the inserted rows and the subtracted total always match.
                        if (string.IsNullOrWhiteSpace(dm.Name)) continue;
                        // DeductionType 1 is a percentage of GrossIncome rounded to whole units;
                        // any other type uses Value as a fixed amount. Example: Value 2 on a gross
                        // of 20,000,000 gives 400,000, while type 0 with Value 300,000 gives
                        // 300,000.
                        var dedAmt = dm.DeductionType == 1
                            ? Math.Round(existing.GrossIncome * dm.Value / 100m, 0)
                            : dm.Value;
                        await _deductionRepo.InsertAsync(new SalaryOtherDeduction
                        {
                            Id = Guid.NewGuid(),
                            PayrollId = existing.Id,
                            Name = dm.Name,
                            DeductionType = (OtherDeductionType)dm.DeductionType,
                            Value = dm.Value,
                            Amount = dedAmt
                        });
                    }
                    // The total is recomputed with the same formula rather than read back from the
                    // rows. It is subtracted from NetIncome after the advance and deposit were
                    // already taken off, with no floor at zero.
                    var otherDedTotal = model.OtherDeductions
                        .Where(d => !string.IsNullOrWhiteSpace(d.Name))
                        .Sum(dm => dm.DeductionType == 1
                            ? Math.Round(existing.GrossIncome * dm.Value / 100m, 0)
                            : dm.Value);
                    existing.NetIncome -= otherDedTotal;
                    await _payrollRepo.UpdateAsync(existing);
                }

                return new BaseResult { Result = Result.Success, Message = "Cập nhật phiếu lương thành công (đã reset về Bản nháp)" };
            }

            // CREATE multiple from selected users
            if (model.UserIds == null || !model.UserIds.Any())
                return new BaseResult { Result = Result.Failed, Message = "Vui lòng chọn nhân viên cần lập phiếu lương" };

            // The period bounds are whole calendar dates, the first and last day of the month. A
            // config overlaps when it starts on or before the last day and either has no end or
            // ends on or after the first day. A config ending on the 10th therefore still counts
            // for that month.
            var periodStart = new DateTime(model.Year, model.Month, 1);
            var periodEnd = new DateTime(model.Year, model.Month, DateTime.DaysInMonth(model.Year, model.Month));

            var baseQuery = _salaryConfigRepo.Query()
                .Include(c => c.User)
                .Include(c => c.DriverEvaluation)
                .Include(c => c.CommissionTiers.Where(t => !t.IsDeleted))
                .Where(c => c.EffectiveFrom <= periodEnd && (c.EffectiveTo == null || c.EffectiveTo >= periodStart));

            // Limits configs to the selected users, so users who are not selected are never
            // touched even if their configs overlap the month.
            if (model.UserIds != null && model.UserIds.Any())
            {
                baseQuery = baseQuery.Where(c => model.UserIds.Contains(c.UserId));
            }

            var configs = await baseQuery.ToListAsync();

            if (!configs.Any())
                return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy cấu hình lương nào cho kỳ này" };

            // Group configs by UserId
            var configsByUser = configs.GroupBy(c => c.UserId).ToList();

            // Counts only records actually inserted. Users skipped because they already have a
            // non-rejected record are not counted.
            int created = 0;
            foreach (var userConfigs in configsByUser)
            {
                var userId = userConfigs.Key;

                // Check if payroll already exists
                var existing = await _payrollRepo.Query()
                    .FirstOrDefaultAsync(p => p.UserId == userId && p.Month == model.Month && p.Year == model.Year);

                // At most one record per user per month is kept. A Rejected record is deleted
                // together with its deduction rows and rebuilt; any other existing status skips
                // the user entirely.
                if (existing != null)
                {
                    // Auto-overwrite rejected records
                    if (existing.Status == PayrollStatus.Rejected)
                    {
                        var rejectedDeductions = await _deductionRepo.Query()
                            .Where(d => d.PayrollId == existing.Id).ToListAsync();
                        foreach (var rd in rejectedDeductions)
                            await _deductionRepo.DeleteAsync(rd);
                        await _payrollRepo.DeleteAsync(existing);
                        // Fall through to create new record below
                    }
                    else continue; // Skip draft/confirmed/paid records
                }

                // Configs are ordered by EffectiveFrom because the multi-config builder treats the
                // last one as the current state for mode, commission, deposit and dependents.
                var sorted = userConfigs.OrderBy(c => c.EffectiveFrom).ToList();

                EmployeePayrollRecord payroll;
                if (sorted.Count == 1)
                    payroll = await BuildPayrollRecord(sorted[0], model.Month, model.Year, model.HolidayDays, currentUser, model.ManualWorkCredits, model.ManualOvertimeKips, model.AttendanceBonus, model.PerformanceBonus);
                else
                    payroll = await BuildPayrollRecordMultiConfig(sorted, model.Month, model.Year, model.HolidayDays, currentUser, model.ManualWorkCredits, model.ManualOvertimeKips, model.AttendanceBonus, model.PerformanceBonus);

                // The builder already assigned the Id, and the record is inserted before the
                // deduction rows that point at it through PayrollId.
                await _payrollRepo.InsertAsync(payroll);

                // Add other deductions
                if (model.OtherDeductions?.Any() == true)
                {
                    foreach (var dm in model.OtherDeductions)
                    {
                        if (string.IsNullOrWhiteSpace(dm.Name)) continue;
                        var dedAmt = dm.DeductionType == 1
                            ? Math.Round(payroll.GrossIncome * dm.Value / 100m, 0)
                            : dm.Value;
                        await _deductionRepo.InsertAsync(new SalaryOtherDeduction
                        {
                            Id = Guid.NewGuid(),
                            PayrollId = payroll.Id,
                            Name = dm.Name,
                            DeductionType = (OtherDeductionType)dm.DeductionType,
                            Value = dm.Value,
                            Amount = dedAmt
                        });
                    }
                    var otherDedTotal = model.OtherDeductions
                        .Where(d => !string.IsNullOrWhiteSpace(d.Name))
                        .Sum(dm => dm.DeductionType == 1
                            ? Math.Round(payroll.GrossIncome * dm.Value / 100m, 0)
                            : dm.Value);
                    // Same adjustment as in the update path: the total of the named deductions
                    // comes off the built NetIncome, and the record is saved a second time.
                    payroll.NetIncome -= otherDedTotal;
                    await _payrollRepo.UpdateAsync(payroll);
                }

                created++;
            }

            // Zero means every selected user who has a config already had a non-rejected record
            // for the month. Users with no overlapping config never appear in configsByUser and
            // add nothing.
            if (created == 0)
                return new BaseResult { Result = Result.Failed, Message = "Tất cả nhân viên đã có phiếu lương trong kỳ này" };

            return new BaseResult { Result = Result.Success, Message = $"Đã lập {created} phiếu lương thành công" };
        }

        // ==================== GET ====================

        public async Task<List<EmployeePayrollRecordItem>> GetByPeriodAsync(int month, int year)
        {
            // Returns every record of one period, ordered by employee full name, after the
            // paid-status sync. OtherDeductions are not included in this list.
            var records = await _payrollRepo.Query()
                .Include(p => p.User)
                .Include(p => p.Expense)
                .Where(p => p.Month == month && p.Year == year)
                .OrderBy(p => p.User.FullName)
                .ToListAsync();

            await SyncRecordsStatusIfNeededAsync(records);

            return records.Select(r => r.ToItem()).ToList();
        }

        /// <summary>
        /// Loads one record with its user, expense and non-deleted other deductions, and applies
        /// the paid-status sync. Returns null when the Id is unknown.
        /// </summary>
        public async Task<EmployeePayrollRecordItem?> GetByIdAsync(Guid id)
        {
            var record = await _payrollRepo.Query()
                .Include(p => p.User)
                .Include(p => p.Expense)
                .Include(p => p.OtherDeductions.Where(d => !d.IsDeleted))
                .FirstOrDefaultAsync(p => p.Id == id);
            await SyncRecordStatusIfNeededAsync(record);
            return record?.ToItem();
        }

        /// <summary>
        /// Returns all records of one user, newest period first. Each is promoted to Paid if its
        /// expense status requires it.
        /// </summary>
        public async Task<List<EmployeePayrollRecordItem>> GetByUserIdAsync(int userId)
        {
            var records = await _payrollRepo.Query()
                .Include(p => p.User)
                .Include(p => p.Expense)
                .Include(p => p.OtherDeductions.Where(d => !d.IsDeleted))
                .Where(p => p.UserId == userId)
                .OrderByDescending(p => p.Year)
                .ThenByDescending(p => p.Month)
                .ToListAsync();

            await SyncRecordsStatusIfNeededAsync(records);

            return records.Select(r => r.ToItem()).ToList();
        }

        // ==================== SEND FOR CONFIRMATION ====================

        public async Task<BaseResult> SendForConfirmationAsync(Guid id, CurrentUser currentUser)
        {
            // Moves a record to PendingConfirmation so the employee can accept or reject it. Only
            // Draft or Rejected records qualify, and a Rejected one has its old reason cleared.
            var payroll = await _payrollRepo.Query().FirstOrDefaultAsync(p => p.Id == id);
            if (payroll == null)
                return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy phiếu lương" };

            if (payroll.Status != PayrollStatus.Draft && payroll.Status != PayrollStatus.Rejected)
                return new BaseResult { Result = Result.Failed, Message = "Phiếu lương không ở trạng thái Bản nháp hoặc Bị từ chối" };

            if (payroll.Status == PayrollStatus.Rejected)
            {
                payroll.RejectedReason = null;
            }

            payroll.Status = PayrollStatus.PendingConfirmation;
            payroll.UpdatedBy = currentUser.UserId;
            payroll.UpdatedByUserName = currentUser.UserName;
            payroll.UpdatedTime = DateTimeOffset.UtcNow;

            await _payrollRepo.UpdateAsync(payroll);

            return new BaseResult { Result = Result.Success, Message = "Đã gửi phiếu lương cho NLĐ xác nhận" };
        }

        // ==================== CONFIRM ====================

        public async Task<BaseResult> ConfirmPayrollAsync(PayrollConfirmModel model, CurrentUser currentUser)
        {
            // User is included because the expense description built on confirmation reads
            // payroll.User.FullName.
            var payroll = await _payrollRepo.Query()
                .Include(p => p.User)
                .FirstOrDefaultAsync(p => p.Id == model.PayrollId);

            if (payroll == null)
                return new BaseResult { Result = Result.Failed, Message = "Không tìm thấy phiếu lương" };

            // Only a record waiting for confirmation can be answered, so a second accept or reject
            // on the same record fails here.
            if (payroll.Status != PayrollStatus.PendingConfirmation)
                return new BaseResult { Result = Result.Failed, Message = "Phiếu lương không ở trạng thái chờ xác nhận" };

            if (model.IsConfirmed)
            {
                // Re-validate deposit/advance at confirm time — NLĐ xác nhận có thể sau nhiều ngày,
                // số dư có thể đã thay đổi (giảm/thanh toán/lương khác) sau lúc lập phiếu.
                var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == payroll.UserId);
                // Recomputes the deposit the way the builders do, from current preference values,
                // and compares it and the current advance with the stored amounts. Any difference
                // stops confirmation and asks for the record to be rebuilt; no preference row
                // means no check. Example: stored deposit 1,000,000 but only 400,000 now left
                // under the limit gives a current deposit of 400,000, so confirmation fails.
                if (pref != null)
                {
                    var currentAdvance = pref.SalaryAdvance;
                    // Adding the stored deposit back to NetIncome recovers net before the deposit,
                    // which is the ceiling the builders apply to the deposit.
                    var netBeforeCcExpected = payroll.NetIncome + payroll.ResponsibilityDeposit;
                    decimal currentDepositCap = 0;
                    if (payroll.SalaryMode == SalaryMode.Driver)
                    {
                        var remaining = pref.ResponsibilityDepositLimit - pref.ResponsibilityDepositPaid;
                        if (remaining > 0)
                            currentDepositCap = Math.Min(pref.ResponsibilityDepositMonthly, remaining);
                    }
                    var currentDeposit = Math.Min(currentDepositCap, Math.Max(0, netBeforeCcExpected));

                    if (currentDeposit != payroll.ResponsibilityDeposit || currentAdvance != payroll.SalaryAdvance)
                    {
                        return new BaseResult
                        {
                            Result = Result.Failed,
                            Message = $"Số cọc/tạm ứng đã thay đổi kể từ khi lập phiếu " +
                                      $"(cọc phiếu: {payroll.ResponsibilityDeposit:N0} / hiện tại: {currentDeposit:N0}; " +
                                      $"tạm ứng phiếu: {payroll.SalaryAdvance:N0} / hiện tại: {currentAdvance:N0}). " +
                                      "Vui lòng đề nghị kế toán lập lại phiếu lương."
                        };
                    }
                }

                // Everything up to CommitAsync runs between BeginTransaction on the payroll
                // repository and the commit. Any exception triggers RollbackAsync and is returned
                // as an Error result carrying the exception message, instead of being thrown.
                using var dbTransaction = _payrollRepo.BeginTransaction();
                try
                {
                    // NLĐ chấp nhận → Confirmed
                    payroll.Status = PayrollStatus.Confirmed;
                    payroll.ConfirmedAt = DateTimeOffset.UtcNow;

                    // Ghi deposit/advance
                    if (payroll.ResponsibilityDeposit > 0)
                    {
                        // Only positive amounts are sent to the deposit service.
                        // RevertPayrollAsync later receives these same stored amounts if the
                        // confirmed record is edited.
                        await _depositService.RecordPayrollDepositAsync(payroll.UserId, payroll.ResponsibilityDeposit, payroll.Id, currentUser);
                    }
                    if (payroll.SalaryAdvance > 0)
                    {
                        await _depositService.RecordPayrollAdvanceSettleAsync(payroll.UserId, payroll.SalaryAdvance, payroll.Id, currentUser);
                    }

                    // Create payment request (pending expense) - pre-filled from payroll
                    var salaryConfig = await _salaryConfigRepo.Query()
                        .FirstOrDefaultAsync(sc => sc.UserId == payroll.UserId && sc.EffectiveTo == null);

                    // The expense category comes from an app-config key chosen by the salary mode
                    // of the user's open-ended config. Driver and the three sale modes have their
                    // own keys; every other mode, and having no open config, falls to the office
                    // key. A missing or non-integer value falls back to category 23.
                    var appConfigKey = salaryConfig?.SalaryMode switch
                    {
                        SalaryMode.Driver => "Expense.DriverSalaryCategoryId",
                        SalaryMode.SaleSalary or SalaryMode.SaleCommission or SalaryMode.SaleTeamCommission => "Expense.SaleSalaryCategoryId",
                        _ => "Expense.OfficeSalaryCategoryId"
                    };
                    var appConfigValue = await _appConfigService.GetConfigValueAsync(appConfigKey);
                    var expenseCategoryId = int.TryParse(appConfigValue, out var catId) ? catId : 23;

                    // Find ApprovedBy from the expense category (inherit approver)
                    var category = await _expenseCategoryRepo.Query()
                        .FirstOrDefaultAsync(c => c.Id == expenseCategoryId);
                    // The category's ApprovedBy is copied onto the expense. A missing category
                    // leaves it null.
                    var categoryApprovedBy = category?.ApprovedBy;

                    // Auto-fill bank account from the account selected by the employee
                    string? bankAccountNumber = null;
                    string? bankHolderName = null;
                    string? bankName = null;
                    string? bankCode = null;
                    bool bankAccountOwned = false;
                    // A bank account is used only when the chosen Id belongs to this payroll's
                    // user. An unknown Id, or one owned by someone else, leaves every bank field
                    // null and UserBankAccountId unset.
                    if (model.UserBankAccountId.HasValue && model.UserBankAccountId.Value > 0)
                    {
                        var bankAccount = await _bankAccountRepo.Query()
                            .Include(ba => ba.Bank)
                            .FirstOrDefaultAsync(ba => ba.Id == model.UserBankAccountId.Value && ba.UserId == payroll.UserId);
                        if (bankAccount != null)
                        {
                            bankAccountOwned = true;
                            bankAccountNumber = bankAccount.AccountNumber;
                            bankHolderName = bankAccount.AccountHolderName;
                            bankName = bankAccount.Bank?.BrandName;
                            bankCode = bankAccount.Bank?.BankCode;
                        }
                    }

                    // The expense is created as Pending, paid by transfer, for NetIncome, with a
                    // description that lists the main components of the record.
                    var expense = new Expense
                    {
                        Id = Guid.NewGuid(),
                        Description = $"Lương T{payroll.Month}/{payroll.Year} - {payroll.User.FullName}. Lương CB: {payroll.BaseSalaryAmount:N0} + Vượt công: {payroll.OvertimeIncome:N0} + HH: {payroll.SalesCommissionIncome:N0} + Thưởng: {payroll.TotalBonuses:N0} - Phạt: {payroll.TotalPenalties:N0} - BHXH: {payroll.SocialInsuranceDeduction:N0} - Thuế TNCN: {payroll.PitAmount:N0} - Tạm ứng: {payroll.SalaryAdvance:N0} - Cọc TN: {payroll.ResponsibilityDeposit:N0}",
                        Amount = payroll.NetIncome,
                        ExpenseCategoryId = expenseCategoryId,
                        Status = ExpenseStatus.Pending,
                        PaymentMethod = ExpensePaymentMethod.Transfer,
                        UserBankAccountId = bankAccountOwned ? model.UserBankAccountId : null,
                        BankAccountNumber = bankAccountNumber,
                        BankAccountHolderName = bankHolderName,
                        BankName = bankName,
                        BankCode = bankCode,
                        ApprovedBy = categoryApprovedBy,
                        CreatedBy = currentUser.UserId,
                        CreatedByUserName = currentUser.UserName,
                        UpdatedBy = currentUser.UserId,
                        UpdatedByUserName = currentUser.UserName,
                        CreatedTime = DateTimeOffset.UtcNow,
                        UpdatedTime = DateTimeOffset.UtcNow
                    };

                    await _expenseRepo.InsertAsync(expense);
                    // SearchAsync and the status sync read this link to promote the record to Paid
                    // once the expense is paid.
                    payroll.ExpenseId = expense.Id;

                    // Khoá hóa đơn xăng của kỳ lương này
                    await LockFuelRefillsForPayrollAsync(payroll.UserId, payroll.Month, payroll.Year, payroll.Id, currentUser);

                    // Audit fields are set last, and the record is saved once with its new status,
                    // ConfirmedAt and ExpenseId before the commit.
                    payroll.UpdatedBy = currentUser.UserId;
                    payroll.UpdatedByUserName = currentUser.UserName;
                    payroll.UpdatedTime = DateTimeOffset.UtcNow;
                    await _payrollRepo.UpdateAsync(payroll);

                    await dbTransaction.CommitAsync();
                }
                catch (Exception ex)
                {
                    await dbTransaction.RollbackAsync();
                    return new BaseResult { Result = Result.Error, Message = "Lỗi khi xác nhận phiếu lương: " + ex.Message };
                }

                return new BaseResult { Result = Result.Success, Message = "NLĐ đã xác nhận — phiếu chi lương đã được tạo (chờ KT thanh toán)" };
            }
            else
            {
                // NLĐ từ chối → Rejected
                payroll.Status = PayrollStatus.Rejected;
                // The reason is stored with the Rejected status. It is cleared again when the
                // record is edited or sent for confirmation again.
                payroll.RejectedReason = model.RejectedReason;
                payroll.UpdatedBy = currentUser.UserId;
                payroll.UpdatedByUserName = currentUser.UserName;
                payroll.UpdatedTime = DateTimeOffset.UtcNow;

                await _payrollRepo.UpdateAsync(payroll);

                return new BaseResult { Result = Result.Success, Message = "NLĐ đã từ chối phiếu lương" };
            }
        }

        // ==================== FUEL REFILL LOCK HELPERS ====================
        // Khóa/mở khóa hóa đơn xăng theo vòng đời phiếu lương.

        /// <summary>
        /// Khóa các FuelRefill đã hoàn tất, chưa bị khóa, của tài xế trong tháng/năm của phiếu lương.
        /// </summary>
        private async Task LockFuelRefillsForPayrollAsync(int userId, int month, int year, Guid payrollId, CurrentUser currentUser)
        {
            // The month window is fixed at UTC+7, from the first day at 00:00 +07:00 up to but not
            // including the same moment on the first day of the next month. Only the driver's
            // completed, non-deleted, not yet locked refills are taken, so refills already locked
            // by another record keep their lock.
            var startDate = new DateTimeOffset(year, month, 1, 0, 0, 0, TimeSpan.FromHours(7));
            var endDate = startDate.AddMonths(1);

            var refills = await _fuelRefillRepo.Query()
                .Where(f => f.DriverId == userId
                    && f.Status == FuelRefillStatus.Completed
                    && f.RefillTime >= startDate
                    && f.RefillTime < endDate
                    && !f.IsDeleted
                    && !f.IsPayrollLocked)
                .ToListAsync();

            foreach (var refill in refills)
            {
                // LockedByPayrollId ties each refill to this record, and this is how
                // UnlockFuelRefillsForPayrollAsync finds exactly these rows again.
                refill.IsPayrollLocked = true;
                refill.LockedByPayrollId = payrollId;
                refill.UpdatedBy = currentUser.UserId;
                refill.UpdatedByUserName = currentUser.UserName;
                refill.UpdatedTime = DateTimeOffset.Now;
                await _fuelRefillRepo.UpdateAsync(refill);
            }
        }

        /// <summary>
        /// Mở khóa hóa đơn xăng bị khóa bởi phiếu lương khi phiếu đã xác nhận được sửa lại.
        /// </summary>
        private async Task UnlockFuelRefillsForPayrollAsync(Guid payrollId, CurrentUser currentUser)
        {
            // Selects only by the locking record's Id, with no date filter, so it releases exactly
            // the rows that record's confirmation locked.
            var refills = await _fuelRefillRepo.Query()
                .Where(f => f.LockedByPayrollId == payrollId && f.IsPayrollLocked && !f.IsDeleted)
                .ToListAsync();

            foreach (var refill in refills)
            {
                refill.IsPayrollLocked = false;
                refill.LockedByPayrollId = null;
                refill.UpdatedBy = currentUser.UserId;
                refill.UpdatedByUserName = currentUser.UserName;
                refill.UpdatedTime = DateTimeOffset.Now;
                await _fuelRefillRepo.UpdateAsync(refill);
            }
        }



        // ==================== CALCULATE EXPECTED ====================

        public async Task<EmployeePayrollRecordItem> CalculateExpectedAsync(CreatePayrollModel model, int userId, CurrentUser currentUser)
        {
            // Builds a record with the same builders used for creation but never saves it, so the
            // figures can be previewed. When no config overlaps the month, it returns an item
            // whose UserName carries the message instead of a name.
            var configs = await GetConfigsForPeriodAsync(userId, model.Month, model.Year);
            if (!configs.Any())
                return new EmployeePayrollRecordItem { UserName = "Không tìm thấy cấu hình lương cho kỳ này" };

            EmployeePayrollRecord payroll;
            if (configs.Count == 1)
                payroll = await BuildPayrollRecord(configs[0], model.Month, model.Year, model.HolidayDays, currentUser, model.ManualWorkCredits, model.ManualOvertimeKips, model.AttendanceBonus, model.PerformanceBonus);
            else
                payroll = await BuildPayrollRecordMultiConfig(configs, model.Month, model.Year, model.HolidayDays, currentUser, model.ManualWorkCredits, model.ManualOvertimeKips, model.AttendanceBonus, model.PerformanceBonus);

            return payroll.ToItem();
        }

        // ==================== PUBLIC HELPERS ====================

        public decimal CalculateWorkCredits(double totalHours)
        {
            // Both public helpers delegate to AttendanceFormulas, turning the hours of one
            // check-in and check-out pair into work credits or overtime kips.
            return AttendanceFormulas.CalculateWorkCredits(totalHours);
        }

        public decimal CalculateOvertimeKips(double totalHours)
        {
            return AttendanceFormulas.CalculateOvertimeKips(totalHours);
        }

        // ==================== PRIVATE HELPERS ====================

        private async Task<EmployeePayrollRecord> BuildPayrollRecord(
    EmployeeSalaryConfig config, int month, int year, int holidayDays, CurrentUser currentUser, 
    decimal? manualWorkCredits = null, decimal? manualOvertimeKips = null, decimal attendanceBonus = 0, decimal performanceBonus = 0)
{
    // Computes every figure for one user and one config across the whole month, in this order:
    // standard days, credits and paid leave, base salary, kips, fuel, sales and team commission,
    // allowances, adjustments, gross, insurance and tax, and finally advance, deposit and net. The
    // returned record is Draft and unsaved; callers either insert it or copy its fields.
    var daysInMonth = DateTime.DaysInMonth(year, month);

    // Date range for attendance (fixed +07:00 offset)
    var startDate = new DateTimeOffset(year, month, 1, 0, 0, 0, TimeSpan.FromHours(7));
    // endDate is exclusive, so an attendance starting at 00:00 +07:00 on the next month's first
    // day belongs to the next month.
    var endDate = startDate.AddMonths(1);

    // Calculate standard work days
    int standardWorkDays = 0;
    decimal totalWorkCredits = 0;
    decimal totalOvertimeKips = 0;
    decimal baseSalaryAmount = 0;
    decimal overtimeIncome = 0;

    // SaleCommission mode skips standard days, credits, base salary, kips and credit-based
    // allowances entirely. Every other mode computes them.
    var needWorkCalc = config.SalaryMode != SalaryMode.SaleCommission;
    bool isDriverMode = config.SalaryMode == SalaryMode.Driver;

    if (needWorkCalc)
    {
        // Example: a driver in a 31-day month gets 29 standard days with 0 or 2 holiday days and
        // 27 with 4. For other modes, a 30-day month with 4 Sundays and 1 holiday day gives 25.
        if (isDriverMode)
        {
            // Full month minus days off (at least 2)
            standardWorkDays = daysInMonth - Math.Max(2, holidayDays);
        }
        else
        {
            // Exclude Sundays
            int sundaysCount = CountSundaysInMonth(year, month);
            standardWorkDays = daysInMonth - sundaysCount - holidayDays;
        }

        // Get attendance records for work calculation
        var attendances = await _attendanceRepo.Query()
            .Where(a => a.UserId == config.UserId
                     && a.CheckInTime >= startDate
                     && a.CheckInTime < endDate
                     && a.CheckOutTime != null)
            .ToListAsync();

        // A manual value replaces the attendance-derived credits entirely. The attendances are
        // still loaded because driver kips may use them. Only rows with a check-out, whose
        // check-in falls inside the month window, count.
        if (manualWorkCredits.HasValue)
        {
            totalWorkCredits = manualWorkCredits.Value;
        }
        else
        {
            foreach (var attendance in attendances)
            {
                // Each completed attendance is converted on its own, so credits depend on the
                // hours of each shift rather than on the monthly total.
                var hours = (attendance.CheckOutTime!.Value - attendance.CheckInTime).TotalHours;
                totalWorkCredits += CalculateWorkCredits(hours);
            }
        }

        // --- Cộng công Nghỉ phép có lương ---
        var approvedPaidLeaves = await _leaveRequestRepo.Query()
            .Include(lr => lr.LeaveType)
            .Where(lr => lr.UserId == config.UserId
                      && lr.Status == LeaveRequestStatus.Approved
                      && lr.LeaveType.IsPaidLeave == true
                      && !lr.IsDeleted
                      && ((lr.FromDate.Year == year && lr.FromDate.Month == month) ||
                          (lr.ToDate.Year == year && lr.ToDate.Month == month)))
            .ToListAsync();

        // Paid leave adds credits on top of attendance or the manual value. The query keeps
        // approved, non-deleted leave of a paid leave type that starts or ends in this month.
        foreach (var leave in approvedPaidLeaves)
        {
            // Each leave is clipped to the month, and every non-Sunday day inside it adds one
            // credit. Example: leave from 30 March to 3 April counted for April covers 1 to 3
            // April, which gives 3 credits, or 2 if one of those days is a Sunday.
            var monthStartDate = new DateTime(year, month, 1);
            var monthEndDate = monthStartDate.AddMonths(1).AddDays(-1);
            
            var leaveStart = leave.FromDate > monthStartDate ? leave.FromDate : monthStartDate;
            var leaveEnd = leave.ToDate < monthEndDate ? leave.ToDate : monthEndDate;

            for (var d = leaveStart; d <= leaveEnd; d = d.AddDays(1))
            {
                if (d.DayOfWeek != DayOfWeek.Sunday)
                {
                    totalWorkCredits += 1.0m; // 1 day = 1 credit
                }
            }
        }


        // Kips are counted only for drivers, either from the manual value or per attendance, in
        // the same way as credits.
        if (isDriverMode)
        {
            if (manualOvertimeKips.HasValue)
            {
                totalOvertimeKips = manualOvertimeKips.Value;
            }
            else
            {
                foreach (var attendance in attendances)
                {
                    var hours = (attendance.CheckOutTime!.Value - attendance.CheckInTime).TotalHours;
                    totalOvertimeKips += CalculateOvertimeKips(hours);
                }
            }
        }

        // Calculate base salary
        baseSalaryAmount = standardWorkDays > 0
            ? Math.Round(config.BaseSalary / (decimal)standardWorkDays * totalWorkCredits, 0)
            : 0;

        // Calculate overtime (Kip) income
        if (isDriverMode && totalOvertimeKips > 0)
        {
            // The base salary just above pays BaseSalary per standard day multiplied by credits
            // and rounded: 8,000,000 / 26 × 24 = 7,384,615. Zero standard days gives 0. Kip income
            // then uses KipPrice whenever it is positive.
            if (config.KipPrice > 0)
            {
                // KipPrice configured directly — preferred method
                overtimeIncome = Math.Round(totalOvertimeKips * config.KipPrice, 0);
            }
            else
            {
                // Fallback: calculate from evaluation score formula
                var scorePercent = config.DriverEvaluation?.TotalScorePercent ?? config.DefaultScorePercent;
                // Without a KipPrice, the evaluation score, or the config's default score when
                // there is no evaluation, must exceed 50, and KipFactor must be positive. Example:
                // KipFactor 50, score 80, BaseSalary 8,000,000 and 26 standard days give a
                // scoreAdjust of 30 and a kip value of 2,400,000 / 26 ≈ 92,307.69, so 2 kips pay
                // 184,615.
                if (scorePercent > 50 && config.KipFactor > 0)
                {
                    var scoreAdjust = (scorePercent - 50) * (config.KipFactor / 50);
                    var kipValue = standardWorkDays > 0
                        ? (config.BaseSalary * scoreAdjust / 100m) / standardWorkDays
                        : 0;
                    overtimeIncome = Math.Round(totalOvertimeKips * kipValue, 0);
                }
            }
        }
    }


    // Calculate fuel income from completed refills (unit price clamped to the quota range)
    decimal fuelIncome = 0;
    // Drivers only: each completed refill in the month pays DifferenceLiters times its unit price,
    // held between the configured minimum and maximum prices. A missing, unparsable or
    // non-positive setting falls back to 16000 or 18000. Example with the fallback range: 10
    // liters at 20,000 pay 180,000, and at 15,000 they pay 160,000.
    if (isDriverMode)
    {
        var minPriceStr = await _appConfigService.GetConfigValueAsync("FuelRefill.MinQuotaUnitPrice");
        var maxPriceStr = await _appConfigService.GetConfigValueAsync("FuelRefill.MaxQuotaUnitPrice");
        decimal.TryParse(minPriceStr, out var minQuotaPrice);
        decimal.TryParse(maxPriceStr, out var maxQuotaPrice);
        if (minQuotaPrice <= 0) minQuotaPrice = 16000m;
        if (maxQuotaPrice <= 0) maxQuotaPrice = 18000m;

        var refills = await _fuelRefillRepo.Query()
            .Where(f => f.DriverId == config.UserId && f.Status == FuelRefillStatus.Completed 
                        && f.RefillTime >= startDate && f.RefillTime < endDate)
            .ToListAsync();

        fuelIncome = refills.Sum(f => f.DifferenceLiters * Math.Clamp(f.UnitPrice, minQuotaPrice, maxQuotaPrice));
        fuelIncome = Math.Round(fuelIncome, 0);
    }

    // Calculate sales commission (Sale, SaleCommission, SaleTeamCommission)
    decimal salesRevenue = 0;
    decimal salesCommissionIncome = 0;

    // Sales revenue and commission apply only to the three sale modes, and only when a commission
    // type is set. The revenue counted is the user's own orders for the month.
    bool needsRevenueCalc = config.SalaryMode == SalaryMode.SaleSalary ||
                           config.SalaryMode == SalaryMode.SaleCommission ||
                           config.SalaryMode == SalaryMode.SaleTeamCommission;

    if (needsRevenueCalc && config.CommissionType != CommissionType.None)
    {
        salesRevenue = await CalculateRevenueForUsers(new List<int> { config.UserId }, month, year);
        salesCommissionIncome = CalculateCommission(salesRevenue, config);
    }

    // The commission before the insurance offset below is kept separately as
    // GrossSalesCommissionIncome.
    var grossSalesCommissionIncome = salesCommissionIncome;

    // Social Insurance: supplement total base salary up to SocialInsuranceAmount ONLY for SaleCommission
    if (config.SalaryMode == SalaryMode.SaleCommission)
    {
        // Example: commission 12,000,000 and an insurance amount of 5,000,000 give a base of
        // 5,000,000 and a commission of 7,000,000. A commission of 3,000,000 gives 0 commission
        // while the base stays 5,000,000, so gross does not fall below the insurance amount.
        if (config.HasSocialInsurance && config.SocialInsuranceAmount > 0)
        {
            baseSalaryAmount = config.SocialInsuranceAmount;
            salesCommissionIncome = Math.Max(0, salesCommissionIncome - baseSalaryAmount);
        }
    }

    // Team Leader commission (UserPreferences.ManagerId directly identifies team members;
    // team members no longer need a Driver/Sale/Tech user group).
    decimal teamRevenue = 0;
    decimal teamCommissionIncome = 0;

    // SaleTeamCommission pays TeamCommissionRate percent of the revenue of the users whose
    // preference ManagerId is this user. No such users means no team revenue or commission.
    if (config.SalaryMode == SalaryMode.SaleTeamCommission && config.TeamCommissionRate > 0)
    {
        var teamMemberIds = await _userPrefRepo.Query()
            .Where(up => up.ManagerId == config.UserId)
            .Select(up => up.UserId)
            .ToListAsync();

        if (teamMemberIds.Any())
        {
            teamRevenue = await CalculateRevenueForUsers(teamMemberIds, month, year);
            teamCommissionIncome = Math.Round(teamRevenue * config.TeamCommissionRate / 100m, 0);
        }
    }
    else if (config.SalaryMode == SalaryMode.OfficeSalary && config.TeamCommissionRate > 0)
    {
        // Team Leader Branch mode: revenue of the leader plus branch members
        // (by Agency, falling back to the ManagerId hierarchy).
        var branchMemberIds = await GetBranchMemberIdsAsync(config.UserId);
        // In OfficeSalary with a team rate, the leader's own revenue is counted together with the
        // branch members'. The leader appears only once, even when the branch lookup also returns
        // them.
        var allIds = new List<int> { config.UserId };
        allIds.AddRange(branchMemberIds.Where(id => id != config.UserId));

        teamRevenue = await CalculateRevenueForUsers(allIds, month, year);
        if (teamRevenue > 0)
        {
            teamCommissionIncome = Math.Round(teamRevenue * config.TeamCommissionRate / 100m, 0);
        }
    }


    // Calculate allowances: pro-rated by actual work credits (none when work is not calculated)
    decimal lunchAllowance = 0;
    decimal phoneAllowance = 0;
    decimal transportAllowance = 0;

    // Allowances are pro-rated by credits over standard days, and they are zero for SaleCommission
    // or when there are no standard days. Example: lunch 780,000 over 26 days with 24 credits
    // gives 720,000. Credits above the standard days push allowances above the configured amount.
    if (needWorkCalc && standardWorkDays > 0)
    {
        lunchAllowance = Math.Round(config.LunchAllowance / standardWorkDays * totalWorkCredits, 0);
        phoneAllowance = Math.Round(config.PhoneAllowance / standardWorkDays * totalWorkCredits, 0);
        transportAllowance = Math.Round(config.TransportAllowance / standardWorkDays * totalWorkCredits, 0);
    }


    // Calculate bonuses/penalties from adjustments
    var adjustments = await _adjustmentRepo.Query()
        .Where(a => a.UserId == config.UserId && a.AppliesToMonth == month && a.AppliesToYear == year)
        .ToListAsync();

    // Adjustments for this user and month are split by IsPenalty: bonuses add to gross and
    // penalties are subtracted from it.
    var totalBonuses = adjustments.Where(a => !a.IsPenalty).Sum(a => a.Amount);
    var totalPenalties = adjustments.Where(a => a.IsPenalty).Sum(a => a.Amount);

    // Gross income
    var grossIncome = baseSalaryAmount + overtimeIncome + fuelIncome + salesCommissionIncome
                    + teamCommissionIncome + lunchAllowance + phoneAllowance + transportAllowance
                    + attendanceBonus + performanceBonus + totalBonuses - totalPenalties;

    // Deductions
    var insuranceBase = config.HasSocialInsurance ? config.SocialInsuranceAmount : 0;
    // Insurance is 10.5% of SocialInsuranceAmount when the config has insurance, and 0 otherwise.
    // For example, 5,000,000 gives 525,000.
    var socialInsurance = Math.Round(insuranceBase * 10.5m / 100m, 0);
    int dependentCount = config.DependentCount;
    decimal personalDeduction = 15500000;
    decimal dependentDeduction = 6200000;
    decimal lunchTaxLimit = 730000;
    // Taxable income is gross minus the lunch allowance up to 730,000, insurance, the personal
    // deduction, and 6,200,000 per dependent, floored at zero. Example: gross 30,000,000 with
    // lunch 800,000, insurance 525,000 and one dependent gives 30,000,000 − 730,000 − 525,000 −
    // 15,500,000 − 6,200,000 = 7,045,000.
    decimal taxableLunchAllowance = Math.Min(lunchAllowance, lunchTaxLimit);
    decimal pitTaxableIncome = Math.Max(0, grossIncome - taxableLunchAllowance - socialInsurance - personalDeduction - (dependentCount * dependentDeduction));
    decimal pitAmount = CalculatePitAmount(pitTaxableIncome);

    // Deposit & advance
    var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == config.UserId);
    // The whole current SalaryAdvance from the preference row is deducted. No preference row means
    // 0.
    var salaryAdvance = pref?.SalaryAdvance ?? 0;
    var netBeforeCc = grossIncome - socialInsurance - pitAmount - salaryAdvance;

    decimal responsibilityDeposit = 0;
    // Only drivers pay a responsibility deposit: the monthly installment, capped by what remains
    // under the limit and by net before the deposit, never below 0. Example: limit 5,000,000, paid
    // 4,500,000 and monthly 1,000,000 leave 500,000; if net before the deposit is 300,000, the
    // deposit is 300,000 and net becomes 0.
    if (config.SalaryMode == SalaryMode.Driver && pref != null)
    {
        var remaining = pref.ResponsibilityDepositLimit - pref.ResponsibilityDepositPaid;
        if (remaining > 0)
        {
            responsibilityDeposit = Math.Min(pref.ResponsibilityDepositMonthly, remaining);
            responsibilityDeposit = Math.Min(responsibilityDeposit, Math.Max(0, netBeforeCc));
        }
    }

    // Only the deposit is bounded by the net amount, so net can still be negative when the
    // advance, tax and insurance exceed gross.
    var netIncome = netBeforeCc - responsibilityDeposit;

    // The Id is generated here, so the same Guid is used when the record is inserted and by its
    // deduction rows.
    var record = new EmployeePayrollRecord
    {
        Id = Guid.NewGuid(),
        UserId = config.UserId,
        SalaryMode = config.SalaryMode,
        Month = month,
        Year = year,
        HolidayDays = holidayDays,
        StandardWorkDays = standardWorkDays,
        ActualWorkCredits = totalWorkCredits,
        TotalOvertimeKips = totalOvertimeKips,
        BaseSalaryAmount = baseSalaryAmount,
        OvertimeIncome = overtimeIncome,
        FuelIncome = fuelIncome,
        SalesRevenue = salesRevenue,
        SalesCommissionIncome = salesCommissionIncome,
        GrossSalesCommissionIncome = grossSalesCommissionIncome,
        TeamRevenue = teamRevenue,
        TeamCommissionIncome = teamCommissionIncome,
        LunchAllowance = lunchAllowance,
        PhoneAllowance = phoneAllowance,
        TransportAllowance = transportAllowance,
        AttendanceBonus = attendanceBonus,
        PerformanceBonus = performanceBonus,
        TotalBonuses = totalBonuses,
        TotalPenalties = totalPenalties,
        GrossIncome = grossIncome,
        InsuranceBase = insuranceBase,
        SocialInsuranceDeduction = socialInsurance,
        DependentCount = dependentCount,
        PersonalDeduction = personalDeduction,
        DependentDeduction = dependentDeduction,
        PitTaxableIncome = pitTaxableIncome,
        PitAmount = pitAmount,
        SalaryAdvance = salaryAdvance,
        ResponsibilityDeposit = responsibilityDeposit,
        NetIncome = netIncome,
        Status = PayrollStatus.Draft,
        CreatedBy = currentUser.UserId,
        CreatedByUserName = currentUser.UserName,
        CreatedTime = DateTimeOffset.UtcNow
    };

    return record;
}

        /// <summary>
        /// Sums the pre-tax fee revenue of orders sold by any of the given users that count toward
        /// the month. An order must exist, must not be deleted or cancelled, and must have
        /// time-track and ops rows. Each fee type is dated by its head statement time when its
        /// stage is DaLenBangSaoKe, or by its collected time when its stage is DaThuTien; Transfer
        /// has only the statement case.
        /// </summary>
        private async Task<decimal> CalculateRevenueForUsers(List<int> userIds, int month, int year)
        {
            // Orders of the given sellers whose fee became revenue in the payroll month
            var allFins = await _orderFinRepo.Query()
                .Include(f => f.Order).ThenInclude(o => o.OrderTimeTrack)
                .Include(f => f.Order).ThenInclude(o => o.OrderOps)
                .Where(f =>
                    // Order not deleted and not cancelled
                    f.Order != null &&
                    !f.Order.IsDeleted &&
                    userIds.Contains(f.Order.SaleId) &&
                    f.Order.OrderTimeTrack != null &&
                    f.Order.OrderOps != null &&
                    f.Order.OrderOps.Status != OrderStatus.HuyDon &&
                    // BOUNDARIES FOR EACH PAYMENT TYPE
                    (
                        (f.PayFeeType == OrderFinEnum.PayFeeType.SourceFee &&
                         f.SourceFeeStage == OrderFinEnum.OrderFeeStage.DaLenBangSaoKe &&
                         f.Order.OrderTimeTrack.HeadSourceFeeTime.HasValue &&
                         f.Order.OrderTimeTrack.HeadSourceFeeTime.Value.Month == month && f.Order.OrderTimeTrack.HeadSourceFeeTime.Value.Year == year) ||
                        (f.PayFeeType == OrderFinEnum.PayFeeType.SourceFee &&
                         f.SourceFeeStage == OrderFinEnum.OrderFeeStage.DaThuTien &&
                         f.SourceFeeCollectedTime.HasValue &&
                         f.SourceFeeCollectedTime.Value.Month == month && f.SourceFeeCollectedTime.Value.Year == year) ||

                        (f.PayFeeType == OrderFinEnum.PayFeeType.DestFee &&
                         f.DestFeeStage == OrderFinEnum.OrderFeeStage.DaLenBangSaoKe &&
                         f.Order.OrderTimeTrack.HeadDestFeeTime.HasValue &&
                         f.Order.OrderTimeTrack.HeadDestFeeTime.Value.Month == month && f.Order.OrderTimeTrack.HeadDestFeeTime.Value.Year == year) ||
                        (f.PayFeeType == OrderFinEnum.PayFeeType.DestFee &&
                         f.DestFeeStage == OrderFinEnum.OrderFeeStage.DaThuTien &&
                         f.DestFeeCollectedTime.HasValue &&
                         f.DestFeeCollectedTime.Value.Month == month && f.DestFeeCollectedTime.Value.Year == year) ||

                        (f.PayFeeType == OrderFinEnum.PayFeeType.Transfer &&
                         f.TransferFeeStage == OrderFinEnum.OrderFeeStage.DaLenBangSaoKe &&
                         f.Order.OrderTimeTrack.HeadTransferFeeTime.HasValue &&
                         f.Order.OrderTimeTrack.HeadTransferFeeTime.Value.Month == month && f.Order.OrderTimeTrack.HeadTransferFeeTime.Value.Year == year) ||

                        (f.PayFeeType == OrderFinEnum.PayFeeType.DeductCod &&
                         f.DeductCodFeeStage == OrderFinEnum.OrderFeeStage.DaLenBangSaoKe &&
                         f.Order.OrderTimeTrack.HeadDeductCodFeeTime.HasValue &&
                         f.Order.OrderTimeTrack.HeadDeductCodFeeTime.Value.Month == month && f.Order.OrderTimeTrack.HeadDeductCodFeeTime.Value.Year == year) ||
                        (f.PayFeeType == OrderFinEnum.PayFeeType.DeductCod &&
                         f.DeductCodFeeStage == OrderFinEnum.OrderFeeStage.DaThuTien &&
                         f.CodCollectedTime.HasValue &&
                         f.CodCollectedTime.Value.Month == month && f.CodCollectedTime.Value.Year == year) ||

                        (f.PayFeeType == OrderFinEnum.PayFeeType.Both &&
                         (f.SourceFeeStage == OrderFinEnum.OrderFeeStage.DaLenBangSaoKe || f.DestFeeStage == OrderFinEnum.OrderFeeStage.DaLenBangSaoKe || f.SourceFeeStage == OrderFinEnum.OrderFeeStage.DaThuTien || f.DestFeeStage == OrderFinEnum.OrderFeeStage.DaThuTien) &&
                         ((f.Order.OrderTimeTrack.HeadSourceFeeTime.HasValue && f.Order.OrderTimeTrack.HeadSourceFeeTime.Value.Month == month && f.Order.OrderTimeTrack.HeadSourceFeeTime.Value.Year == year) ||
                          (f.Order.OrderTimeTrack.HeadDestFeeTime.HasValue && f.Order.OrderTimeTrack.HeadDestFeeTime.Value.Month == month && f.Order.OrderTimeTrack.HeadDestFeeTime.Value.Year == year) ||
                          (f.SourceFeeStage == OrderFinEnum.OrderFeeStage.DaThuTien && f.SourceFeeCollectedTime.HasValue && f.SourceFeeCollectedTime.Value.Month == month && f.SourceFeeCollectedTime.Value.Year == year) ||
                          (f.DestFeeStage == OrderFinEnum.OrderFeeStage.DaThuTien && f.DestFeeCollectedTime.HasValue && f.DestFeeCollectedTime.Value.Month == month && f.DestFeeCollectedTime.Value.Year == year)))))
                .ToListAsync();

            decimal revenue = 0;
            foreach (var f in allFins)
            {
                var track = f.Order?.OrderTimeTrack;
                // Rows without a time track are skipped. The query already requires one, so this
                // only guards the in-memory access below.
                if (track == null) 
                    continue;
                
                // Both fee type: count the row in the month of the earlier of source/dest time
                if (f.PayFeeType == OrderFinEnum.PayFeeType.Both)
                {
                    // For Both fees the query accepts a row when either side's date falls in the
                    // month, but here the row is kept only when the earlier side falls in it. Each
                    // side uses its statement time first, and its collected time only when that
                    // stage is DaThuTien. Example: source on 28 February and destination on 2
                    // March counts in February only.
                    var sourceTime = track.HeadSourceFeeTime
                                     ?? (f.SourceFeeStage == OrderFinEnum.OrderFeeStage.DaThuTien ? f.SourceFeeCollectedTime : null);
                    var destTime = track.HeadDestFeeTime
                                   ?? (f.DestFeeStage == OrderFinEnum.OrderFeeStage.DaThuTien ? f.DestFeeCollectedTime : null);
                    var effectiveTime = sourceTime.HasValue && destTime.HasValue
                        ? (sourceTime.Value < destTime.Value ? sourceTime : destTime)
                        : sourceTime ?? destTime;
                    if (!effectiveTime.HasValue) continue;
                    if (effectiveTime.Value.Month != month || effectiveTime.Value.Year != year) continue;
                }

                // Row revenue is Fee plus CodFee plus the pickup and delivery surcharges minus
                // Discount. Each row is divided by 1.08, and the total is rounded once at the end:
                // 1,080,000 gives 1,000,000.
                var rowRevenue = f.Fee + f.CodFee + f.PickupSubFee + f.DeliverySubFee - f.Discount;
                revenue += rowRevenue / 1.08m; // Doanh thu trước thuế (chia 108%)
            }

            return Math.Round(revenue, 0);
        }

        /// <summary>
        /// FlatRate pays CommissionRate percent of all revenue, so 50,000,000 at 2% gives
        /// 1,000,000. Any other type, or Tiered without tiers, gives 0.
        /// </summary>
        private decimal CalculateCommission(decimal revenue, EmployeeSalaryConfig config)
        {
            if (config.CommissionType == CommissionType.FlatRate)
            {
                return Math.Round(revenue * config.CommissionRate / 100m, 0);
            }
            else if (config.CommissionType == CommissionType.Tiered && config.CommissionTiers?.Any() == true)
            {
                decimal totalCommission = 0;
                // Tiers are walked in SortOrder, and each pays its rate only on the part of
                // revenue between its MinRevenue and its MaxRevenue, which is open-ended when
                // null. The loop stops at the first tier whose minimum is not below revenue.
                // Example: with 0–10M at 1%, 10M–20M at 2%, 20M+ at 3% and revenue of 25M, the
                // commission is 100,000 + 200,000 + 150,000 = 450,000.
                var sortedTiers = config.CommissionTiers.OrderBy(t => t.SortOrder).ToList();

                foreach (var tier in sortedTiers)
                {
                    if (revenue <= tier.MinRevenue) break;
                    var tierMax = tier.MaxRevenue ?? revenue;
                    var applicableAmount = Math.Min(revenue, tierMax) - tier.MinRevenue;
                    if (applicableAmount > 0)
                    {
                        totalCommission += applicableAmount * tier.CommissionRate / 100m;
                    }
                }

                return Math.Round(totalCommission, 0);
            }
            return 0;
        }


        /// <summary>
        /// Progressive tax computed in one step per bracket: the rate times the whole taxable
        /// income, minus a fixed amount that makes adjoining brackets meet. At 5,000,000, both the
        /// 5% and the 10% forms give 250,000, and 7,045,000 gives 704,500 − 250,000 = 454,500. Zero
        /// or negative income gives 0, and the result is floored at 0 and rounded to whole units.
        /// </summary>
        private decimal CalculatePitAmount(decimal taxableIncome)
        {
            if (taxableIncome <= 0) return 0;
            decimal pit;
            if (taxableIncome <= 5000000m) pit = taxableIncome * 0.05m;
            else if (taxableIncome <= 10000000m) pit = taxableIncome * 0.10m - 250000m;
            else if (taxableIncome <= 18000000m) pit = taxableIncome * 0.15m - 750000m;
            else if (taxableIncome <= 32000000m) pit = taxableIncome * 0.20m - 1650000m;
            else if (taxableIncome <= 52000000m) pit = taxableIncome * 0.25m - 3250000m;
            else if (taxableIncome <= 80000000m) pit = taxableIncome * 0.30m - 5850000m;
            else pit = taxableIncome * 0.35m - 9850000m;

            return Math.Round(Math.Max(0, pit), 0);
        }

        /// <summary>
        /// Counts Sundays by testing every calendar day of the month. A 30-day month that starts on
        /// a Sunday has 5.
        /// </summary>
        private int CountSundaysInMonth(int year, int month)
        {
            int sundays = 0;
            int daysInMonth = DateTime.DaysInMonth(year, month);
            for (int day = 1; day <= daysInMonth; day++)
            {
                if (new DateTime(year, month, day).DayOfWeek == DayOfWeek.Sunday)
                    sundays++;
            }
            return sundays;
        }

        /// <summary>
        /// Returns the user's configs whose validity overlaps the calendar month, oldest
        /// EffectiveFrom first, with user, driver evaluation and non-deleted commission tiers
        /// loaded. The builders and GetTeamRevenueDetailsAsync rely on this order when they take
        /// the last config.
        /// </summary>
        private async Task<List<EmployeeSalaryConfig>> GetConfigsForPeriodAsync(int userId, int month, int year)
        {
            var periodStart = new DateTime(year, month, 1);
            var periodEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month));

            var configs = await _salaryConfigRepo.Query()
                .Include(c => c.User)
                .Include(c => c.DriverEvaluation)
                .Include(c => c.CommissionTiers.Where(t => !t.IsDeleted))
                .Where(c => c.UserId == userId
                         && c.EffectiveFrom <= periodEnd
                         && (c.EffectiveTo == null || c.EffectiveTo >= periodStart))
                .OrderBy(c => c.EffectiveFrom)
                .ToListAsync();


            return configs;
        }

        /// <summary>
        /// Clips a config's validity to the month and returns the clipped range together with its
        /// inclusive day count. Example: a config effective from the 16th with no end, in a 30-day
        /// month, gives the 16th to the 30th and 15 days. A range that ends before it starts gives
        /// 0.
        /// </summary>
        private (DateTime activeStart, DateTime activeEnd, int proRataDays) CalculateProRataDays(
            EmployeeSalaryConfig config, int month, int year)
        {
            var periodStart = new DateTime(year, month, 1);
            var periodEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month));

            var activeStart = config.EffectiveFrom > periodStart ? config.EffectiveFrom : periodStart;
            var activeEnd = (config.EffectiveTo.HasValue && config.EffectiveTo.Value < periodEnd) ? config.EffectiveTo.Value : periodEnd;

            int proRataDays = (activeEnd - activeStart).Days + 1;
            return (activeStart, activeEnd, Math.Max(0, proRataDays));
        }

        private async Task<EmployeePayrollRecord> BuildPayrollRecordMultiConfig(
            List<EmployeeSalaryConfig> configs, int month, int year, int holidayDays,
            CurrentUser currentUser, decimal? manualWorkCredits = null, decimal? manualOvertimeKips = null, 
            decimal attendanceBonus = 0, decimal performanceBonus = 0)
        {
            // Builds one record from several configs active in the same month. Credits, kips, base
            // salary, kip income and allowances are computed per config over its clipped range and
            // then summed. Standard days, revenue, commission, team commission, deposit, mode and
            // dependents follow the last config by EffectiveFrom. Fuel counts whenever any config
            // is a driver, and insurance uses the highest insured amount.
            var daysInMonth = DateTime.DaysInMonth(year, month);
            var firstConfig = configs.First();
            var lastConfig = configs.Last();
            var userId = firstConfig.UserId;

            // Calculate standard work days
            int standardWorkDays = 0;
            // Standard days cover the whole month and use the last config's mode, with the same
            // formula as the single-config builder.
            bool isDriverMode = lastConfig.SalaryMode == SalaryMode.Driver;
            if (isDriverMode)
            {
                standardWorkDays = daysInMonth - Math.Max(2, holidayDays);
            }
            else
            {
                int sundaysCount = CountSundaysInMonth(year, month);
                standardWorkDays = daysInMonth - sundaysCount - holidayDays;
            }


            // Get attendance for the entire month
            var startDate = new DateTimeOffset(year, month, 1, 0, 0, 0, TimeSpan.FromHours(7));
            var endDate = startDate.AddMonths(1);
            // Attendance for the whole month is loaded once and then split per config in memory.
            var allAttendances = await _attendanceRepo.Query()
                .Where(a => a.UserId == userId
                         && a.CheckInTime >= startDate
                         && a.CheckInTime < endDate
                         && a.CheckOutTime != null)
                .ToListAsync();

            // Each config contributes its own share; amounts are rounded per config and summed.
            decimal totalBaseSalary = 0;
            decimal totalWorkCredits = 0;
            decimal totalOvertimeKips = 0;
            decimal totalOvertimeIncome = 0;

            // Pro-rate allowances by active days
            decimal totalLunchAllowance = 0;
            decimal totalPhoneAllowance = 0;
            decimal totalTransportAllowance = 0;

            foreach (var cfg in configs)
            {
                var (cfgStart, cfgEnd, proRataDays) = CalculateProRataDays(cfg, month, year);
                // A config whose clipped range is empty contributes nothing.
                if (proRataDays <= 0) continue;

                // The ratio of active days to calendar days is used to split manual values and
                // allowances. For example, 15 of 30 days gives 0.5.
                var proRataRatio = (decimal)proRataDays / daysInMonth;
                var needWorkCalc = cfg.SalaryMode != SalaryMode.SaleCommission;
                var cfgIsDriver = cfg.SalaryMode == SalaryMode.Driver;

                if (needWorkCalc)
                {
                    // Calculate work credits for this config's date range
                    decimal cfgWorkCredits = 0;
                    decimal cfgOvertimeKips = 0;

                    // The config's last day becomes an exclusive bound at the following midnight
                    // +07:00, so check-ins at any time on that day count.
                    var cfgStartOffset = new DateTimeOffset(cfgStart, TimeSpan.FromHours(7));
                    var cfgEndOffset = new DateTimeOffset(cfgEnd.AddDays(1), TimeSpan.FromHours(7));

                    var cfgAttendances = allAttendances.Where(a =>
                        a.CheckInTime >= cfgStartOffset && a.CheckInTime < cfgEndOffset).ToList();

                    // A manual monthly credit value is split by the ratio and rounded to two
                    // decimals, so 24 credits at ratio 0.5 give 12. Manual kips are rounded to one
                    // decimal. Attendance-based values are not scaled, because each attendance
                    // already falls in a single config's range.
                    if (manualWorkCredits.HasValue)
                    {
                        cfgWorkCredits = Math.Round(manualWorkCredits.Value * proRataRatio, 2);
                    }
                    else
                    {
                        foreach (var attendance in cfgAttendances)
                        {
                            var hours = (attendance.CheckOutTime!.Value - attendance.CheckInTime).TotalHours;
                            cfgWorkCredits += CalculateWorkCredits(hours);
                        }
                    }

                    if (cfgIsDriver)
                    {
                        if (manualOvertimeKips.HasValue)
                        {
                            cfgOvertimeKips = Math.Round(manualOvertimeKips.Value * proRataRatio, 1);
                        }
                        else
                        {
                            foreach (var attendance in cfgAttendances)
                            {
                                var hours = (attendance.CheckOutTime!.Value - attendance.CheckInTime).TotalHours;
                                cfgOvertimeKips += CalculateOvertimeKips(hours);
                            }
                        }
                    }

                    totalWorkCredits += cfgWorkCredits;
                    totalOvertimeKips += cfgOvertimeKips;

                    // Base salary for this config
                    // Dùng standardWorkDays của TOÀN THÁNG làm mẫu số (đồng nhất với
                    // BuildPayrollRecord single-config): chia cho số ngày trong khoảng
                    // hiệu lực của cfg sẽ thổi phồng mức lương.
                    if (standardWorkDays > 0)
                    {
                        // Example: BaseSalary 6,000,000 for 10 credits and 9,000,000 for 14
                        // credits, over 26 standard days, give 2,307,692 + 4,846,154, each rounded
                        // before being added.
                        totalBaseSalary += Math.Round(cfg.BaseSalary / standardWorkDays * cfgWorkCredits, 0);
                    }


                    // Overtime income (Kip) — driver only
                    if (cfgIsDriver && cfgOvertimeKips > 0)
                    {
                        // Kip income per config follows the same two rules as the single-config
                        // builder, using that config's KipPrice, score and KipFactor.
                        if (cfg.KipPrice > 0)
                        {
                            // KipPrice configured directly — preferred method
                            totalOvertimeIncome += Math.Round(cfgOvertimeKips * cfg.KipPrice, 0);
                        }
                        else
                        {
                            // Fallback: calculate from evaluation score formula
                            var scorePercent = cfg.DriverEvaluation?.TotalScorePercent ?? cfg.DefaultScorePercent;
                            if (scorePercent > 50 && cfg.KipFactor > 0)
                            {
                                var scoreAdjust = (scorePercent - 50) * (cfg.KipFactor / 50);
                                var kipValue = standardWorkDays > 0
                                    ? (cfg.BaseSalary * scoreAdjust / 100m) / standardWorkDays
                                    : 0;
                                totalOvertimeIncome += Math.Round(cfgOvertimeKips * kipValue, 0);
                            }
                        }
                    }

                    // Allowances pro-rated by active days of this config
                    totalLunchAllowance += Math.Round(cfg.LunchAllowance * proRataRatio, 0);
                    totalPhoneAllowance += Math.Round(cfg.PhoneAllowance * proRataRatio, 0);
                    totalTransportAllowance += Math.Round(cfg.TransportAllowance * proRataRatio, 0);
                }
                else
                {
                    // Commission-only mode: allowances pro-rated
                    totalLunchAllowance += Math.Round(cfg.LunchAllowance * proRataRatio, 0);
                    // Here allowances are pro-rated by active days rather than by credits, and
                    // they are added in both branches, so a SaleCommission period still earns its
                    // share. For example, lunch of 900,000 at ratio 0.5 gives 450,000.
                    totalPhoneAllowance += Math.Round(cfg.PhoneAllowance * proRataRatio, 0);
                    totalTransportAllowance += Math.Round(cfg.TransportAllowance * proRataRatio, 0);
                }
            }

            // Calculate fuel income from completed refills (unit price clamped to the quota range)
            decimal fuelIncome = 0;
            // Fuel covers the whole month as soon as any config is a driver, with the same price
            // clamp and fallback values.
            if (configs.Any(c => c.SalaryMode == SalaryMode.Driver))
            {
                var minPriceStr = await _appConfigService.GetConfigValueAsync("FuelRefill.MinQuotaUnitPrice");
                var maxPriceStr = await _appConfigService.GetConfigValueAsync("FuelRefill.MaxQuotaUnitPrice");
                decimal.TryParse(minPriceStr, out var minQuotaPrice);
                decimal.TryParse(maxPriceStr, out var maxQuotaPrice);
                if (minQuotaPrice <= 0) minQuotaPrice = 16000m;
                if (maxQuotaPrice <= 0) maxQuotaPrice = 18000m;

                var refills = await _fuelRefillRepo.Query()
                    .Where(f => f.DriverId == userId && f.Status == FuelRefillStatus.Completed 
                                && f.RefillTime >= startDate && f.RefillTime < endDate)
                    .ToListAsync();

                fuelIncome = refills.Sum(f => f.DifferenceLiters * Math.Clamp(f.UnitPrice, minQuotaPrice, maxQuotaPrice));
                fuelIncome = Math.Round(fuelIncome, 0);
            }

            // Calculate sales commission from the LAST config (most recent state)
            decimal salesRevenue = 0;
            decimal salesCommissionIncome = 0;
            // Revenue and commission use only the last config's mode, type, rate and tiers,
            // applied to the whole month's revenue.
            var needsRevenueCalc = lastConfig.SalaryMode == SalaryMode.SaleSalary ||
                                  lastConfig.SalaryMode == SalaryMode.SaleCommission ||
                                  lastConfig.SalaryMode == SalaryMode.SaleTeamCommission;

            if (needsRevenueCalc && lastConfig.CommissionType != CommissionType.None)
            {
                salesRevenue = await CalculateRevenueForUsers(new List<int> { userId }, month, year);
                salesCommissionIncome = CalculateCommission(salesRevenue, lastConfig);
            }

            var grossSalesCommissionIncome = salesCommissionIncome;

            // Social Insurance: supplement total base salary up to SocialInsuranceAmount ONLY for SaleCommission
            if (lastConfig.SalaryMode == SalaryMode.SaleCommission)
            {
                // When the last config is SaleCommission with insurance, the summed base salary is
                // replaced by SocialInsuranceAmount, and that amount is taken out of commission,
                // floored at zero.
                if (lastConfig.HasSocialInsurance && lastConfig.SocialInsuranceAmount > 0)
                {
                    totalBaseSalary = lastConfig.SocialInsuranceAmount;
                    salesCommissionIncome = Math.Max(0, salesCommissionIncome - totalBaseSalary);
                }
            }

            // Team Leader commission (UserPreferences.ManagerId directly identifies
            // team members; team members no longer need a Driver/Sale/Tech user group)
            decimal teamRevenue = 0;
            decimal teamCommissionIncome = 0;

            // Team and branch commission follow the single-config rules, but use the last config's
            // mode and rate.
            if (lastConfig.SalaryMode == SalaryMode.SaleTeamCommission && lastConfig.TeamCommissionRate > 0)
            {
                var teamMemberIds = await _userPrefRepo.Query()
                    .Where(up => up.ManagerId == userId)
                    .Select(up => up.UserId)
                    .ToListAsync();

                if (teamMemberIds.Any())
                {
                    teamRevenue = await CalculateRevenueForUsers(teamMemberIds, month, year);
                    teamCommissionIncome = Math.Round(teamRevenue * lastConfig.TeamCommissionRate / 100m, 0);
                }
            }
            else if (lastConfig.SalaryMode == SalaryMode.OfficeSalary && lastConfig.TeamCommissionRate > 0)
            {
                // Team Leader Branch mode: revenue of the leader plus branch members
                var branchMemberIds = await GetBranchMemberIdsAsync(userId);
                var allIds = new List<int> { userId };
                allIds.AddRange(branchMemberIds.Where(id => id != userId));

                teamRevenue = await CalculateRevenueForUsers(allIds, month, year);
                if (teamRevenue > 0)
                {
                    teamCommissionIncome = Math.Round(teamRevenue * lastConfig.TeamCommissionRate / 100m, 0);
                }
            }

            // Bonuses/penalties
            var adjustments = await _adjustmentRepo.Query()
                .Where(a => a.UserId == userId && a.AppliesToMonth == month && a.AppliesToYear == year)
                .ToListAsync();

            var totalBonuses = adjustments.Where(a => !a.IsPenalty).Sum(a => a.Amount);
            var totalPenalties = adjustments.Where(a => a.IsPenalty).Sum(a => a.Amount);

            var grossIncome = totalBaseSalary + totalOvertimeIncome + fuelIncome
                            + salesCommissionIncome + teamCommissionIncome
                            + totalLunchAllowance + totalPhoneAllowance + totalTransportAllowance
                            + attendanceBonus + performanceBonus + totalBonuses - totalPenalties;

            // Deductions (insurance base: highest among insured configs; dependents from lastConfig)
            var insuranceBase = configs.Where(c => c.HasSocialInsurance).Select(c => c.SocialInsuranceAmount).DefaultIfEmpty(0).Max();
            // The insurance base is the highest SocialInsuranceAmount among the configs that have
            // insurance, or 0 when none has it. Tax is then computed with the same formulas as the
            // single-config builder.
            var socialInsurance = Math.Round(insuranceBase * 10.5m / 100m, 0);
            int dependentCount = lastConfig.DependentCount;
            decimal personalDeduction = 15500000;
            decimal dependentDeduction = 6200000;
            decimal lunchTaxLimit = 730000;
            decimal taxableLunchAllowance = Math.Min(totalLunchAllowance, lunchTaxLimit);
            decimal pitTaxableIncome = Math.Max(0, grossIncome - taxableLunchAllowance - socialInsurance - personalDeduction - (dependentCount * dependentDeduction));
            decimal pitAmount = CalculatePitAmount(pitTaxableIncome);

            // Deposit & advance
            var pref = await _userPrefRepo.Query().FirstOrDefaultAsync(p => p.UserId == userId);
            var salaryAdvance = pref?.SalaryAdvance ?? 0;
            var netBeforeCc = grossIncome - socialInsurance - pitAmount - salaryAdvance;

            decimal responsibilityDeposit = 0;
            // A deposit applies only when the last config is a driver, with the same
            // remaining-limit and net caps as the single-config builder.
            if (lastConfig.SalaryMode == SalaryMode.Driver && pref != null)
            {
                var remaining = pref.ResponsibilityDepositLimit - pref.ResponsibilityDepositPaid;
                if (remaining > 0)
                {
                    responsibilityDeposit = Math.Min(pref.ResponsibilityDepositMonthly, remaining);
                    responsibilityDeposit = Math.Min(responsibilityDeposit, Math.Max(0, netBeforeCc));
                }
            }

            var netIncome = netBeforeCc - responsibilityDeposit;

            // SalaryMode on the record is the last config's mode, which also decides the expense
            // category at confirmation.
            var record = new EmployeePayrollRecord
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                SalaryMode = lastConfig.SalaryMode,
                Month = month,
                Year = year,
                HolidayDays = holidayDays,
                StandardWorkDays = standardWorkDays,
                ActualWorkCredits = totalWorkCredits,
                TotalOvertimeKips = totalOvertimeKips,
                BaseSalaryAmount = totalBaseSalary,
                OvertimeIncome = totalOvertimeIncome,
                FuelIncome = fuelIncome,
                SalesRevenue = salesRevenue,
                SalesCommissionIncome = salesCommissionIncome,
                GrossSalesCommissionIncome = grossSalesCommissionIncome,
                TeamRevenue = teamRevenue,
                TeamCommissionIncome = teamCommissionIncome,
                LunchAllowance = totalLunchAllowance,
                PhoneAllowance = totalPhoneAllowance,
                TransportAllowance = totalTransportAllowance,
                AttendanceBonus = attendanceBonus,
                PerformanceBonus = performanceBonus,
                TotalBonuses = totalBonuses,
                TotalPenalties = totalPenalties,
                GrossIncome = grossIncome,
                InsuranceBase = insuranceBase,
                SocialInsuranceDeduction = socialInsurance,
                DependentCount = dependentCount,
                PersonalDeduction = personalDeduction,
                DependentDeduction = dependentDeduction,
                PitTaxableIncome = pitTaxableIncome,
                PitAmount = pitAmount,
                SalaryAdvance = salaryAdvance,
                ResponsibilityDeposit = responsibilityDeposit,
                NetIncome = netIncome,
                Status = PayrollStatus.Draft,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                CreatedTime = DateTimeOffset.UtcNow
            };

            return record;
        }

        /// <summary>
        /// Lấy danh sách ID nhân viên thuộc chi nhánh của team leader.
        /// Ưu tiên theo Agency, nếu không có thì theo ManagerId.
        /// </summary>
        private async Task<List<int>> GetBranchMemberIdsAsync(int branchManagerUserId)
        {
            // Trường hợp 1: Dùng bảng Agency
            var agencyIds = await _agencyRepo.Query()
                .Where(a => a.ManagerId == branchManagerUserId)
                .Select(a => a.Id)
                .ToListAsync();

            // Agencies managed by the user define the branch, and the non-deleted users whose
            // AgencyId is one of them are returned. Having no agency, or agencies with no members,
            // falls through to the ManagerId lookup.
            if (agencyIds.Any())
            {
                var agencyMemberIds = await _userRepo.Query()
                    .Where(u => u.AgencyId.HasValue && agencyIds.Contains(u.AgencyId.Value) && !u.IsDeleted)
                    .Select(u => u.Id)
                    .ToListAsync();
                    
                if (agencyMemberIds.Any())
                    return agencyMemberIds;
            }

            // Trường hợp 2: Dùng trường ManagerId (Cây phân cấp)
            var hierarchicalMemberIds = await _userRepo.Query()
                .Where(u => u.ManagerId == branchManagerUserId && !u.IsDeleted)
                .Select(u => u.Id)
                .ToListAsync();
                
            // The fallback returns the non-deleted users whose ManagerId is the leader, and the
            // list may be empty.
            return hierarchicalMemberIds;
        }

        /// <summary>
        /// Lấy danh sách nhân viên cấp dưới (branch) của team leader, kèm tên và doanh thu cá nhân.
        /// </summary>
        public async Task<List<TeamMemberRevenueItem>> GetTeamRevenueDetailsAsync(int teamLeaderId, int month, int year)
        {
            // Lấy config để xác định chế độ team/branch
            var configs = await GetConfigsForPeriodAsync(teamLeaderId, month, year);
            // The mode of the month's last config decides the member list: preference ManagerId
            // for SaleTeamCommission, or branch members with the leader placed first for
            // OfficeSalary. Other modes, or no config, give an empty list.
            var lastConfig = configs.LastOrDefault();
            if (lastConfig == null) return new List<TeamMemberRevenueItem>();

            List<int> subIds;
            if (lastConfig.SalaryMode == SalaryMode.SaleTeamCommission)
            {
                subIds = await _userPrefRepo.Query().Where(up => up.ManagerId == teamLeaderId).Select(up => up.UserId).ToListAsync();
            }
            else if (lastConfig.SalaryMode == SalaryMode.OfficeSalary)
            {
                subIds = await GetBranchMemberIdsAsync(teamLeaderId);
                if (!subIds.Contains(teamLeaderId)) subIds.Insert(0, teamLeaderId);
            }
            else
            {
                return new List<TeamMemberRevenueItem>();
            }
            
            if (!subIds.Any()) return new List<TeamMemberRevenueItem>();

            // Lấy tên nhân viên
            var subUsers = await _userRepo.Query()
                .Where(u => subIds.Contains(u.Id))
                .Select(u => new { u.Id, u.UserName, u.FullName })
                .ToListAsync();

            // Tính doanh thu cho từng người
            var results = new List<TeamMemberRevenueItem>();
            // Revenue is computed per person with one query each, so the list shows individual
            // contributions, sorted from highest revenue down. Ids without a user row are dropped.
            foreach (var su in subUsers)
            {
                var rev = await CalculateRevenueForUsers(new List<int> { su.Id }, month, year);
                results.Add(new TeamMemberRevenueItem
                {
                    UserId = su.Id,
                    UserName = su.UserName,
                    FullName = su.FullName,
                    Revenue = rev
                });
            }

            return results.OrderByDescending(r => r.Revenue).ToList();
        }
    }
}

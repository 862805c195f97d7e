/*
 * Holds one employee's payroll for one Month and Year. It carries the work inputs, each income,
 * commission, allowance, bonus and penalty line, insurance and personal income tax figures,
 * advances and deposits, and the resulting net pay. All amounts are stored values, not computed
 * properties, so whatever fills them must keep totals such as GrossIncome and NetIncome in line
 * with their parts. OtherDeductions holds extra itemised deductions, and ExpenseId links an
 * optional Expense.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Bảng lương một tháng của một nhân viên.
/// </summary>
public class EmployeePayrollRecord : BaseEntityWithKey<Guid>
{
    public int UserId { get; set; }
    /// <summary>
    /// Month and Year are plain ints that together name the period; this class does not check their
    /// range.
    /// </summary>
    public int Month { get; set; }
    public int Year { get; set; }
    public SalaryMode SalaryMode { get; set; }
    public int HolidayDays { get; set; }
    public int StandardWorkDays { get; set; }
    public decimal ActualWorkCredits { get; set; }
    public decimal TotalOvertimeKips { get; set; }
    public decimal BaseSalaryAmount { get; set; }
    public decimal OvertimeIncome { get; set; }
    public decimal FuelIncome { get; set; }
    public decimal SalesRevenue { get; set; }
    public decimal SalesCommissionIncome { get; set; }
    public decimal GrossSalesCommissionIncome { get; set; }
    public decimal TeamRevenue { get; set; }
    public decimal TeamCommissionIncome { get; set; }
    public decimal LunchAllowance { get; set; }
    public decimal PhoneAllowance { get; set; }
    public decimal TransportAllowance { get; set; }
    public decimal AttendanceBonus { get; set; }
    public decimal PerformanceBonus { get; set; }
    public decimal TotalBonuses { get; set; }
    public decimal TotalPenalties { get; set; }
    public decimal GrossIncome { get; set; }
    public decimal InsuranceBase { get; set; }
    public decimal SocialInsuranceDeduction { get; set; }
    /// <summary>
    /// DependentCount is stored here as well as on EmployeeSalaryConfig, so each payroll record
    /// holds its own copy, independent of later edits to the config.
    /// </summary>
    public int DependentCount { get; set; }
    public decimal PersonalDeduction { get; set; }
    public decimal DependentDeduction { get; set; }
    public decimal PitTaxableIncome { get; set; }
    public decimal PitAmount { get; set; }
    public decimal SalaryAdvance { get; set; }
    public decimal ResponsibilityDeposit { get; set; }
    public decimal NetIncome { get; set; }
    public PayrollStatus Status { get; set; }
    public Guid? ExpenseId { get; set; }
    /// <summary>
    /// Both are nullable, so a record that was never confirmed or rejected carries neither.
    /// </summary>
    public DateTimeOffset? ConfirmedAt { get; set; }
    public string? RejectedReason { get; set; }
    public virtual User? User { get; set; }
    public virtual ICollection<SalaryOtherDeduction> OtherDeductions { get; set; } = new List<SalaryOtherDeduction>();
    public virtual Expense? Expense { get; set; }
}

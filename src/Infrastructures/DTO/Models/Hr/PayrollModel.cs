/*
 * Inputs for running a monthly payroll and for confirming or rejecting one payroll.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class CreatePayrollModel
{
    public Guid? Id { get; set; }
    /// <summary>
    /// Null when not supplied, unlike OtherDeductions, which starts as an empty list.
    /// </summary>
    public List<int>? UserIds { get; set; }
    public int Month { get; set; }
    public int Year { get; set; }
    public int HolidayDays { get; set; }
    public decimal AttendanceBonus { get; set; }
    public decimal PerformanceBonus { get; set; }
    public decimal? ManualWorkCredits { get; set; }
    public decimal? ManualOvertimeKips { get; set; }
    public List<SalaryOtherDeductionModel> OtherDeductions { get; set; } = [];
}

public class PayrollConfirmModel
{
    public Guid PayrollId { get; set; }
    public bool IsConfirmed { get; set; }
    public string? RejectedReason { get; set; }
    public int? UserBankAccountId { get; set; }
}

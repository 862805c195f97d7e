/*
 * Carries one employee's payroll for a month and year. It holds work-day counts, each income
 * component next to GrossIncome, and the insurance and personal income tax figures next to
 * NetIncome. It also holds extra allowances, the advance and deposit, the salary mode and payroll
 * status, and the link to an expense record. Each enum is paired with a display string, and
 * OtherDeductions lists further deduction lines. This type stores the figures and computes none of
 * them.
 */
using System;
using System.Collections.Generic;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

public class EmployeePayrollRecordItem
{
    public Guid Id { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string UserFullName { get; set; } = string.Empty;
    
    public int Month { get; set; }
    public int Year { get; set; }
    /// <summary>
    /// Period is text kept apart from Month and Year. Nothing here derives one from the other, so
    /// whoever fills the item must keep them consistent.
    /// </summary>
    public string Period { get; set; } = string.Empty;
    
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
    public decimal TotalBonuses { get; set; }
    public decimal TotalPenalties { get; set; }
    public decimal GrossIncome { get; set; }

    // Tính thuế
    public decimal InsuranceBase { get; set; }
    public decimal SocialInsuranceDeduction { get; set; }
    public int DependentCount { get; set; }
    public decimal PersonalDeduction { get; set; }
    public decimal DependentDeduction { get; set; }
    public decimal PitTaxableIncome { get; set; }
    public decimal PitAmount { get; set; }
    public decimal NetIncome { get; set; }

    // Thu nhap bo sung trong bang luong
    public decimal SalaryAdvance { get; set; }
    public decimal ResponsibilityDeposit { get; set; }
    public decimal LunchAllowance { get; set; }
    public decimal PhoneAllowance { get; set; }
    public decimal TransportAllowance { get; set; }
    public decimal AttendanceBonus { get; set; }
    public decimal PerformanceBonus { get; set; }

    /// <summary>
    /// SalaryMode and Status each carry display text in SalaryModeStr and StatusStr, and both texts
    /// default to empty strings.
    /// </summary>
    public SalaryMode SalaryMode { get; set; }
    public string SalaryModeStr { get; set; } = string.Empty;
    
    public PayrollStatus Status { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    
    /// <summary>
    /// Nullable, so a payroll record can exist without a linked expense. IsExpensePaid is a
    /// separate flag and is not derived from ExpenseId.
    /// </summary>
    public Guid? ExpenseId { get; set; }
    public bool IsExpensePaid { get; set; }
    public string CreatedTime { get; set; } = string.Empty;
    public string CreatedByUserName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable text, unlike CreatedTime and CreatedByUserName, which default to empty strings.
    /// </summary>
    public string? ConfirmedAt { get; set; }
    public string? RejectedReason { get; set; }

    /// <summary>
    /// Starts as an empty list, so a record with no extra deductions can be built without null
    /// handling.
    /// </summary>
    public List<SalaryOtherDeductionItem> OtherDeductions { get; set; } = new();
}

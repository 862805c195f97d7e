/*
 * Adds the HR tables to the partial LadaDbContext: attendance, salary and payroll settings, driver
 * evaluations, leave, and recruiting posts and candidates. Table names follow these property names
 * by convention unless a configuration maps them.
 */
using Lada.Framework.Data.Domains.Hr;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

public partial class LadaDbContext
{
    public DbSet<Attendance> Attendances { get; set; }
    public DbSet<AttendanceMedia> AttendanceMedias { get; set; }
    public DbSet<EmployeeSalaryConfig> EmployeeSalaryConfigs { get; set; }
    public DbSet<SalesCommissionTier> SalesCommissionTiers { get; set; }
    public DbSet<PayrollAdjustment> PayrollAdjustments { get; set; }
    public DbSet<DriverSalaryScale> DriverSalaryScales { get; set; }
    public DbSet<EvaluationCriteriaGroup> EvaluationCriteriaGroups { get; set; }
    /// <summary>
    /// Spelled EvaluationCriterias; callers and, by convention, the table use this name.
    /// </summary>
    public DbSet<EvaluationCriteria> EvaluationCriterias { get; set; }
    public DbSet<DriverEvaluation> DriverEvaluations { get; set; }
    public DbSet<DriverEvaluationDetail> DriverEvaluationDetails { get; set; }
    public DbSet<EmployeePayrollRecord> EmployeePayrollRecords { get; set; }
    public DbSet<SalaryOtherDeduction> SalaryOtherDeductions { get; set; }
    public DbSet<HrPermissionMapping> HrPermissionMappings { get; set; }
    public DbSet<Holiday> Holidays { get; set; }
    public DbSet<LeaveType> LeaveTypes { get; set; }
    public DbSet<LeaveRequest> LeaveRequests { get; set; }
    /// <summary>
    /// Leave balances are a set apart from leave requests, so each can be queried and updated on
    /// its own.
    /// </summary>
    public DbSet<EmployeeLeaveBalance> EmployeeLeaveBalances { get; set; }
    public DbSet<JobPost> JobPosts { get; set; }
    public DbSet<JobPostTag> JobPostTags { get; set; }
    public DbSet<Candidate> Candidates { get; set; }
}

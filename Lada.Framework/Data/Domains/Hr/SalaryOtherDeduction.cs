using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Khoản khấu trừ khác trên bảng lương (theo số tiền hay tỷ lệ).
/// </summary>
public class SalaryOtherDeduction : BaseEntityWithKey<Guid>
{
    public Guid PayrollId { get; set; }
    public string? Name { get; set; }
    public OtherDeductionType DeductionType { get; set; }
    public decimal Value { get; set; }
    public decimal Amount { get; set; }
    public virtual EmployeePayrollRecord? Payroll { get; set; }
}

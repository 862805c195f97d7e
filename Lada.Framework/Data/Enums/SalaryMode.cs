/*
 * Pay modes of an employee, which cover drivers, office staff and sales staff.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Chế độ tính lương của nhân viên.
/// </summary>
public enum SalaryMode
{
    /// <summary>
    /// Numbering starts at 1, so default(SalaryMode), which is 0, matches no member.
    /// </summary>
    [Description("Lái xe (lương theo kíp)")]
    Driver = 1,
    [Description("Văn phòng (lương cố định)")]
    OfficeSalary = 2,
    [Description("Kinh doanh (lương cứng)")]
    SaleSalary = 3,
    [Description("Kinh doanh (lương + hoa hồng)")]
    SaleCommission = 4,
    [Description("Trưởng nhóm kinh doanh (hoa hồng nhóm)")]
    SaleTeamCommission = 5
}

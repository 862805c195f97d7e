using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Đối tượng được giao chỉ tiêu KPI: một nhân viên hay một đại lý (bưu cục).
/// </summary>
public enum KpiSubjectKind
{
    [Description("Nhân viên")]
    Employee = 1,
    [Description("Đại lý")]
    Agency = 2,
    [Description("Nhân viên")]
    User = Employee,
    [Description("Nhân viên")]
    Person = Employee,
    [Description("Nhân viên")]
    Individual = Employee,
    [Description("Nhân viên")]
    Staff = Employee,
    [Description("Đại lý")]
    Unit = Agency,
    [Description("Đại lý")]
    Organization = Agency,
    [Description("Đại lý")]
    Post = Agency
}

/*
 * Carries a staff account for listing: login, agency, lock state, permission, timestamps as text,
 * and HR profile fields such as manager and deposit amounts. StaffOptionItem is a slim id-and-name
 * pair for picking a staff member.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;

public class StaffItem
{
    public int Id { get; set; }
    public int AgencyId { get; set; }
    /// <summary>
    /// The text fields default to empty strings rather than null. FinalDN is the only nullable text
    /// in this block.
    /// </summary>
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public bool IsLocked { get; set; }
    public string AgencyName { get; set; } = string.Empty;
    public string UserType { get; set; } = "";
    public int PermissionId { get; set; }
    public string PermissionName { get; set; } = "";
    public string PermissionDescription { get; set; } = "";
    public string CreatedTime { get; set; } = "";
    public string UpdatedTime { get; set; } = "";
    public string? FinalDN { get; set; }

    // Hồ sơ nhân sự
    public string? AttendanceCode { get; set; }
    /// <summary>
    /// Nullable, so a staff member can have no manager.
    /// </summary>
    public int? ManagerId { get; set; }
    public string? ManagerName { get; set; }
    public decimal SalaryAdvance { get; set; }
    /// <summary>
    /// The deposit limit, the amount paid and the monthly amount are separate figures. Nothing here
    /// computes a remaining balance from them.
    /// </summary>
    public decimal ResponsibilityDepositLimit { get; set; }
    public decimal ResponsibilityDepositPaid { get; set; }
    public decimal ResponsibilityDepositMonthly { get; set; }
}

public class StaffOptionItem
{
    public int Id { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
}

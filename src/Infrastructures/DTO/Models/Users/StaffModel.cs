namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Users;

/// <summary>The staff edit form: the account, its branch, and the HR fields kept in the user's preferences.</summary>
public class StaffModel
{
    public int Id { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public int AgencyId { get; set; }
    public int? PermissionId { get; set; }
    public string? FinalDN { get; set; }
    public string? AttendanceCode { get; set; }
    public int? ManagerId { get; set; }
    public string? ManagerName { get; set; }
    public string? ManagerUserName { get; set; }
    /// <summary>The int value of DataAccessScope.</summary>
    public int DataAccessScope { get; set; }
    public decimal SalaryAdvance { get; set; }
    public decimal ResponsibilityDepositLimit { get; set; }
    public decimal ResponsibilityDepositPaid { get; set; }
    public decimal ResponsibilityDepositMonthly { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

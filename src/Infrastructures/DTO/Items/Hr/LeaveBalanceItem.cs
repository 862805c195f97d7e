namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Quỹ phép một năm của nhân viên theo loại nghỉ; RemainingDays = cấp + chuyển sang − đã dùng − đang chờ.
/// </summary>
public class LeaveBalanceItem
{
    public Guid Id { get; set; }
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserFullName { get; set; }
    public Guid LeaveTypeId { get; set; }
    public string? LeaveTypeName { get; set; }
    public string? LeaveTypeCode { get; set; }
    public int Year { get; set; }
    public decimal TotalAllocatedDays { get; set; }
    public decimal CarriedOverDays { get; set; }
    public decimal UsedDays { get; set; }
    public decimal PendingDays { get; set; }
    public decimal RemainingDays { get; set; }
}

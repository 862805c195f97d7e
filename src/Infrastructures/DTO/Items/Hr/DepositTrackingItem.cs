namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Tình hình nộp tiền ký quỹ trách nhiệm của một nhân viên.
/// </summary>
public class DepositTrackingItem
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public int AgencyId { get; set; }
    public string? AgencyName { get; set; }
    public decimal DepositLimit { get; set; }
    public decimal DepositPaid { get; set; }
    public decimal DepositMonthly { get; set; }
    /// <summary>Tiền đã nộp nhưng chưa được xác nhận.</summary>
    public decimal DepositPending { get; set; }
    public decimal Remaining { get; set; }
    public DateTimeOffset? LastPaymentTime { get; set; }
    /// <summary>"Đủ", "Thiếu" hay "Chưa nộp".</summary>
    public string Status { get; set; } = string.Empty;
}

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

/// <summary>
/// Đánh dấu một khoản nợ cước trả hàng là đã thu (được miễn hoặc đã tự trả ngoài hệ thống).
/// Bắt buộc có lý do.
/// </summary>
public class FranchiseReturnFeeDebtSettleModel
{
    /// <summary>Lý do, ví dụ "đã chuyển khoản ngoài hệ thống, có chứng từ" hoặc "miễn theo công văn 12/2026".</summary>
    public string? Reason { get; set; }

    /// <summary>URL biên bản/chứng cứ thu đã lưu.</summary>
    public string? MovementLogUrl { get; set; }
}

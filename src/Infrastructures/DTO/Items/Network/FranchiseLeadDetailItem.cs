namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Chi tiết một đăng ký: thông tin danh sách cộng những gì form web ghi nhận.</summary>
public class FranchiseLeadDetailItem : FranchiseLeadItem
{
    public string? ConsentText { get; set; }
    public DateTimeOffset? ConsentAt { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmMedium { get; set; }
    public string? UtmCampaign { get; set; }
    public string? UtmTerm { get; set; }
    public string? UtmContent { get; set; }
    public string? SourcePath { get; set; }
    public int? LegacyLeadId { get; set; }
}

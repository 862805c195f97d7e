using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Một dòng báo cáo trang bưu cục: số lượt từng loại của một bưu cục trong tháng.</summary>
public class AgencyWebReportRow
{
    public int AgencyId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public AgencyWebCounts Counts { get; set; } = new AgencyWebCounts();
}

/// <summary>Một ảnh của trang bưu cục.</summary>
public class AgencyMediaItem
{
    public int Id { get; set; }
    public AgencyMediaRole Role { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public string? FileUrl { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public int SortOrder { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsRealPhoto { get; set; }
    public bool IsApproved { get; set; }
}

/// <summary>Điều kiện xuất bản trang: mã còn thiếu (chặn), mã cảnh báo và chi tiết từng vấn đề.</summary>
public class AgencyPublishCheckItem
{
    public List<string> Missing { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<Soldevel.BackEnd.Infrastructures.Services.Network.AgencyPublishIssue> Issues { get; set; } = [];
    public bool CanPublish { get; set; }
}

/// <summary>Một bút toán dự kiến của đơn: bưu cục, chiều tiền, mã bút toán, số tiền.</summary>
public class FranchiseOrderForecastLineItem
{
    public int AgencyId { get; set; }
    public string? AgencyName { get; set; }

    /// <summary>"in" when the agency receives the amount, "out" when it pays.</summary>
    public string Direction { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? SourceOrderItemCode { get; set; }
    public int Level { get; set; }
    public int AgentUserId { get; set; }
    public string? AgentUserCode { get; set; }
}

using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Cặp mã/tên cho danh sách chọn (tỉnh, tình trạng kinh doanh).</summary>
public class FranchiseLeadCodeOption
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>Người có thể được giao phụ trách đăng ký.</summary>
public class FranchiseLeadAssigneeItem
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
}

/// <summary>Mã truy cập cổng của một đăng ký, như danh sách đăng ký hiện.</summary>
public class FranchiseLeadAccessCodeItem
{
    public int Id { get; set; }
    public string CodePrefix { get; set; } = string.Empty;

    /// <summary>Key of FranchisePortalAccessCodeStates.Labels.</summary>
    public string State { get; set; } = string.Empty;
    public string StateName { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? LastAccessAt { get; set; }
    public int AccessCount { get; set; }

    /// <summary>Codes of the lead still Active.</summary>
    public int LiveCount { get; set; }
}

/// <summary>Tệp Excel xuất danh sách đăng ký.</summary>
public class FranchiseLeadFileResult : BaseResult
{
    public byte[]? Content { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
}

/// <summary>Một cột tuổi (số ngày không hoạt động) của bảng tồn đọng.</summary>
public class FranchiseLeadBacklogColumnItem
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int MinDays { get; set; }

    /// <summary>Null for the last, open-ended column.</summary>
    public int? MaxDays { get; set; }
}

/// <summary>Một trạng thái trên bảng tồn đọng.</summary>
public class FranchiseLeadBacklogStatusItem
{
    public int Value { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsOpen { get; set; }
}

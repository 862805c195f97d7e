using System.ComponentModel.DataAnnotations.Schema;
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Mã truy cập cổng thông tin nhượng quyền cấp cho một khách (thường gắn với một đăng ký).
/// Chỉ lưu băm của mã để tra cứu và bản mã hoá để sale xem lại; mã rõ không nằm trong bảng.
/// </summary>
public class FranchisePortalAccessCode : BaseEntityWithKey<int>
{
    public string CodeHash { get; set; } = string.Empty;
    public string? CodeProtected { get; set; }

    /// <summary>First characters of the code, shown as NQ-PREFIX-····.</summary>
    public string CodePrefix { get; set; } = string.Empty;

    public int? FranchiseLeadId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerPhone { get; set; }

    public int SaleUserId { get; set; }
    public string? SaleUserName { get; set; }

    public FranchisePortalAccessCodeStatus Status { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public int? RevokedBy { get; set; }
    public string? RevokedByUserName { get; set; }
    public string? RevokedReason { get; set; }
    public string? Note { get; set; }

    /// <summary>Province codes the price scope covers, comma separated.</summary>
    public string? ProvinceCodes { get; set; }

    public DateTimeOffset? LastAccessAt { get; set; }
    public int AccessCount { get; set; }
    public int QuestionCount { get; set; }

    // Names the access-code store writes with; they read and write the columns above.
    [NotMapped]
    public bool Revoked
    {
        get => Status == FranchisePortalAccessCodeStatus.Revoked;
        set => Status = value ? FranchisePortalAccessCodeStatus.Revoked : FranchisePortalAccessCodeStatus.Active;
    }

    [NotMapped]
    public string? RevocationReason { get => RevokedReason; set => RevokedReason = value; }

    [NotMapped]
    public DateTimeOffset? UpdatedAt { get => UpdatedTime; set => UpdatedTime = value; }

    [NotMapped]
    public string? UpdatedOnBehalfOf { get => UpdatedByUserName; set => UpdatedByUserName = value; }
}

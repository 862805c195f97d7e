using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Một đăng ký nhượng quyền: người đăng ký, khu vực, trạng thái tư vấn và người phụ trách (PIC).
/// </summary>
public class FranchiseLead : BaseEntityWithKey<int>
{
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string ProvinceCode { get; set; } = string.Empty;
    public string ProvinceName { get; set; } = string.Empty;
    public string? Area { get; set; }

    /// <summary>Mã tình trạng kinh doanh (FranchiseLeadOptions.BusinessStatuses).</summary>
    public string? BusinessStatus { get; set; }
    public string? Occupation { get; set; }
    public bool NotifyWhenOpen { get; set; }

    public FranchiseLeadStatus Status { get; set; }
    public string? StatusNote { get; set; }
    public DateTimeOffset? AppointmentAt { get; set; }
    public string? AppointmentPlace { get; set; }

    public int? PicId { get; set; }
    public string? PicUserName { get; set; }
    public FranchiseLeadChannel Channel { get; set; }

    /// <summary>Set once a portal access code has been issued for the lead.</summary>
    public bool AccessCodeIssued { get; set; }

    // What the web form captured with the registration.
    public string? ConsentText { get; set; }
    public DateTimeOffset? ConsentAt { get; set; }
    public string? UtmSource { get; set; }
    public string? UtmMedium { get; set; }
    public string? UtmCampaign { get; set; }
    public string? UtmTerm { get; set; }
    public string? UtmContent { get; set; }
    public string? SourcePath { get; set; }

    /// <summary>Id of the registration in the old form store it was carried over from.</summary>
    public int? LegacyLeadId { get; set; }
}

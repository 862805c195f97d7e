using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Hồ sơ công khai (trang web) của một bưu cục: tên hiển thị, đường dẫn, toạ độ, liên hệ, nội dung,
/// SEO và trạng thái xuất bản. Mỗi lần đổi tăng VersionNo và lưu một AgencyProfileVersion.
/// </summary>
public class AgencyProfile : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsHub { get; set; }

    public AgencyPublishStatus PublishStatus { get; set; }
    public string? PausedMessage { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }

    /// <summary>Agency whose page a closed page sends visitors to.</summary>
    public int? RedirectToAgencyId { get; set; }

    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string? GooglePlaceId { get; set; }

    public string? PhoneMain { get; set; }
    public string? PhoneAds { get; set; }
    public string? ZaloOaUrl { get; set; }
    public string? FacebookUrl { get; set; }
    public string? GbpUrl { get; set; }
    public string? Email { get; set; }

    /// <summary>HTML.</summary>
    public string? Intro { get; set; }
    public string? FaqJson { get; set; }
    public string? AcceptsGoodsJson { get; set; }
    public string? PriceHintJson { get; set; }
    public string? CapabilitiesJson { get; set; }
    public string? ServiceAreaNote { get; set; }
    public string? MetaTitle { get; set; }
    public string? MetaDescription { get; set; }
    public int? OgMediaId { get; set; }

    public DateTimeOffset? ContentUpdatedAt { get; set; }
    public int VersionNo { get; set; }

    public List<AgencyHourException>? HourExceptions { get; set; }
}

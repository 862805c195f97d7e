using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Dòng danh sách quản trị bưu cục (agencyType giữ giá trị thô, hiển thị ghép ở lớp sau).
/// ParentId/IsHub: FE vẽ node "chi nhánh &lt;tỉnh&gt;" (IsHub) + cha trực tiếp.
/// </summary>
public sealed class AgencyProfileSearchRow
{
    public int AgencyId { get; set; }
    public int ProfileId { get; set; }
    public string Code { get; set; } = null!;
    public string AgencyName { get; set; } = null!;
    public AgencyType AgencyType { get; set; }
    public AgencyStatus AgencyStatus { get; set; }
    public bool AgencyDeleted { get; set; }
    /// <summary>
    /// Together with IsHub lets the list draw the province hub node and the direct parent.
    /// </summary>
    public int ParentId { get; set; }
    public AgencyPublishStatus PublishStatus { get; set; }
    public bool IsHub { get; set; }
    public int CityId { get; set; }
    public string? CityName { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? PhoneMain { get; set; }
    public int VersionNo { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
    public string? UpdatedByUserName { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public DateTimeOffset? ContentUpdatedAt { get; set; }
}

/// <summary>Shape node cây bưu cục — cây con dựng ở C#.</summary>
public sealed class AgencyTreeNode
{
    public int Id { get; init; }
    /// <summary>
    /// The tree is assembled by linking each node's ParentId to another node's Id.
    /// </summary>
    public int ParentId { get; init; }
    public AgencyType AgencyType { get; init; }
    public string Name { get; init; } = null!;
}

/// <summary>Một dịch vụ công khai ở một bưu cục + tuyến mặc định.</summary>
public sealed class AgencyServicePageRow
{
    public int ProductId { get; set; }
    public string Name { get; set; } = null!;
    public string Slug { get; set; } = null!;
    /// <summary>
    /// Null route ends mean the service has no default route.
    /// </summary>
    public int? RouteFromCityId { get; set; }
    public int? RouteToCityId { get; set; }
}

/// <summary>
/// Per-agency count, keyed by AgencyId.
/// </summary>
public sealed class AgencyRowCount
{
    public int AgencyId { get; set; }
    public int Count { get; set; }
}

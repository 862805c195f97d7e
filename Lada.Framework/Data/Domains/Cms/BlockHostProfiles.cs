using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services.Network;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>The pages built of blocks, and which topics are built from a template.</summary>
public static class BlockHostProfiles
{
    /// <summary>Icons of the feature, step and key-fact lists.</summary>
    public static readonly IReadOnlyList<BlockIcon> StandardIcons =
    [
        new("truck", "Xe tải", null, "fa-solid fa-truck"),
        new("box", "Kiện hàng", null, "fa-solid fa-box"),
        new("clock", "Thời gian", null, "fa-solid fa-clock"),
        new("shield", "An toàn", null, "fa-solid fa-shield-halved"),
        new("money", "Chi phí", null, "fa-solid fa-money-bill"),
        new("map", "Tuyến đường", null, "fa-solid fa-map-location-dot"),
        new("phone", "Liên hệ", null, "fa-solid fa-phone"),
        new("star", "Nổi bật", null, "fa-solid fa-star"),
        new("check", "Đạt", null, "fa-solid fa-circle-check"),
        new("users", "Con người", null, "fa-solid fa-users"),
        new("warehouse", "Kho bãi", null, "fa-solid fa-warehouse"),
        new("handshake", "Hợp tác", null, "fa-solid fa-handshake")
    ];

    private static readonly ProductBlockType[] AllTypes = Enum.GetValues<ProductBlockType>();

    public static readonly BlockHostProfile Product = new(
        "Product", "trang sản phẩm", null, AllTypes,
        countRules: [new(ProductBlockType.Hero, 0, 1), new(ProductBlockType.LeadForm, 0, 1), new(ProductBlockType.Faq, 0, 1)],
        publishCountRules: [new(ProductBlockType.Hero, 1, 1)],
        icons: StandardIcons);

    public static readonly BlockHostProfile InternalNews = new(
        "InternalNews", "bản tin nội bộ", null,
        [ProductBlockType.Text, ProductBlockType.Html, ProductBlockType.Image, ProductBlockType.Gallery,
         ProductBlockType.Video, ProductBlockType.Documents, ProductBlockType.KeyFacts, ProductBlockType.Steps,
         ProductBlockType.Faq],
        icons: StandardIcons);

    /// <summary>Topics named FranchisePortal.{code} are sections of the franchise portal.</summary>
    public static bool IsPortalTopic(string? systemName) =>
        !string.IsNullOrWhiteSpace(systemName)
        && systemName.Trim().StartsWith(FranchisePortalSectionRules.TopicSystemNamePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>The template of a topic, or null for a topic edited the old way (free HTML).</summary>
    public static BlockHostProfile? ForTopic(string? systemName)
    {
        if (!IsPortalTopic(systemName)) return null;
        var key = systemName!.Trim();
        return new BlockHostProfile(key, "mục cổng nhượng quyền", FranchisePortalSectionRules.BasePath.TrimEnd('/'),
            [ProductBlockType.Text, ProductBlockType.Html, ProductBlockType.Image, ProductBlockType.Gallery,
             ProductBlockType.Video, ProductBlockType.Documents, ProductBlockType.KeyFacts, ProductBlockType.Steps,
             ProductBlockType.Features, ProductBlockType.Stats, ProductBlockType.Faq, ProductBlockType.Cta],
            icons: StandardIcons);
    }
}

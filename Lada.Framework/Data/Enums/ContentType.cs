namespace Lada.Framework.Data.Enums;

/// <summary>What a CMS category files: posts, products (sản phẩm), articles or places.</summary>
public enum ContentType
{
    Post = 1,
    SanPham = 2,
    Article = 3,
    Location = 4,
    /// <summary>Loại hàng bưu cục nhận gửi.</summary>
    GoodsType = 5
}

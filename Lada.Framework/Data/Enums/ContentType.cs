namespace Lada.Framework.Data.Enums;

/// <summary>What a CMS category files: posts, products (sản phẩm), articles, places or goods types.</summary>
public enum ContentType
{
    Post = 1,
    SanPham = 2,
    Article = 3,
    Location = 4,
    /// <summary>Goods types (loại hàng) that orders and price lists are keyed on.</summary>
    GoodsType = 5
}

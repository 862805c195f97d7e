namespace Lada.Framework.Data.Enums;

/// <summary>
/// The kind of tree a category belongs to, numbered as <see cref="ContentType"/> (the analytics
/// builder compares the two by their numbers); goods types are the categories orders are priced by.
/// </summary>
public enum CategoryContent
{
    Post = 1,
    SanPham = 2,
    Article = 3,
    Location = 4,
    GoodsType = 5
}

/*
 * Converts CMS entities (category, tag, URL record, post, product and topic) to their item and
 * model shapes, and models back to entities. Each conversion is one MapTo call naming both types.
 * Category has extra tree-item and post-category shapes, and Tag converts to post-tag and
 * product-tag models and back from either. The methods share the names ToItem, ToModel and
 * ToEntity and are picked by the argument's static type.
 */
using Lada.Framework.Data.Domains.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// CMS conversions over MapTo, one per entity/DTO pair registered in CmsMappingProfile. Plain
/// static methods: the extension forms live in MappingExtensions and call these.
/// </summary>
public static class CmsMappingExtensions
{
    public static CategoryModel ToModel(Category source) => source.MapTo<Category, CategoryModel>();

    public static CategoryItem ToItem(Category source) => source.MapTo<Category, CategoryItem>();

    /// <summary>
    /// Same Category source as ToItem, but a separate tree-item shape.
    /// </summary>
    public static CategoryTreeItem ToTreeItem(Category source) => source.MapTo<Category, CategoryTreeItem>();

    public static Category ToEntity(CategoryModel source) => source.MapTo<CategoryModel, Category>();

    /// <summary>
    /// Returns the Models.Cms PostCategoryModel from a Category, distinct from the CategoryModel
    /// above.
    /// </summary>
    public static PostCategoryModel ToPostCategoryModel(Category source) => source.MapTo<Category, PostCategoryModel>();

    public static TagItem ToItem(Tag source) => source.MapTo<Tag, TagItem>();

    public static PostTagModel ToPostTagModel(Tag source) => source.MapTo<Tag, PostTagModel>();

    public static ProductTagModel ToProductTagModel(Tag source) => source.MapTo<Tag, ProductTagModel>();

    /// <summary>
    /// Two ToEntity overloads build a Tag, one from each tag model; the argument type decides which
    /// map runs.
    /// </summary>
    public static Tag ToEntity(PostTagModel source) => source.MapTo<PostTagModel, Tag>();

    public static Tag ToEntity(ProductTagModel source) => source.MapTo<ProductTagModel, Tag>();

    public static UrlRecordModel ToModel(UrlRecord source) => source.MapTo<UrlRecord, UrlRecordModel>();

    public static UrlRecordItem ToItem(UrlRecord source) => source.MapTo<UrlRecord, UrlRecordItem>();

    public static UrlRecord ToEntity(UrlRecordModel source) => source.MapTo<UrlRecordModel, UrlRecord>();

    public static PostItem ToItem(Post source) => source.MapTo<Post, PostItem>();

    public static Post ToEntity(PostModel source) => source.MapTo<PostModel, Post>();

    public static PostModel ToModel(Post source) => source.MapTo<Post, PostModel>();

    /// <summary>
    /// Product here is the CMS Product from Lada.Framework.Data.Domains.Cms.
    /// </summary>
    public static ProductItem ToItem(Product source) => source.MapTo<Product, ProductItem>();

    public static Product ToEntity(ProductModel source) => source.MapTo<ProductModel, Product>();

    public static ProductModel ToModel(Product source) => source.MapTo<Product, ProductModel>();

    public static TopicItem ToItem(Topic source) => source.MapTo<Topic, TopicItem>();

    public static Topic ToEntity(TopicModel source) => source.MapTo<TopicModel, Topic>();

    public static TopicModel ToModel(Topic source) => source.MapTo<Topic, TopicModel>();
}

/*
 * Converts content-store domain entities into their item or detail-model counterparts by handing
 * each entity to the generic MapTo call with both source and target types named, so callers write
 * entity.ToItem() without supplying type arguments.
 */
using Lada.Framework.Data.Domains.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;
/// <summary>
/// Every ToItem overload shares one name, so the compiler picks the target type from the argument's
/// static type at the call site.
/// </summary>
public static class ContentStoreMappingExtensions
{
    public static ContentArticleItem ToItem(this ContentArticle entity) =>
        entity.MapTo<ContentArticle, ContentArticleItem>();

    /// <summary>
    /// ContentArticle alone has two targets: the item form above and this detail model.
    /// </summary>
    public static ContentArticleDetailModel ToDetailModel(this ContentArticle entity) =>
        entity.MapTo<ContentArticle, ContentArticleDetailModel>();

    public static ContentImageItem ToItem(this ContentImage entity) =>
        entity.MapTo<ContentImage, ContentImageItem>();

    public static ContentTopicItem ToItem(this ContentTopic entity) =>
        entity.MapTo<ContentTopic, ContentTopicItem>();

    public static ContentAuthorItem ToItem(this ContentAuthor entity) =>
        entity.MapTo<ContentAuthor, ContentAuthorItem>();

    public static ContentStyleBaseItem ToItem(this ContentStyleBase entity) =>
        entity.MapTo<ContentStyleBase, ContentStyleBaseItem>();

    public static ContentImageFrameItem ToItem(this ContentImageFrame entity) =>
        entity.MapTo<ContentImageFrame, ContentImageFrameItem>();

    public static ContentImageReferenceItem ToItem(this ContentImageReference entity) =>
        entity.MapTo<ContentImageReference, ContentImageReferenceItem>();
}

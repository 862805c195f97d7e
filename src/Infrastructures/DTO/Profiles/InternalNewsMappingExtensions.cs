/*
 * Converts internal-news domain entities into admin list, admin detail, feed and detail items, and
 * copies an edit model onto a post, each by passing the work to a generic MapTo extension with
 * fixed source and target types.
 */
using Lada.Framework.Data.Domains.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public static class InternalNewsMappingExtensions
{
    public static InternalNewsAdminListItem ToAdminListItem(this InternalNewsPost entity) => entity.MapTo<InternalNewsPost, InternalNewsAdminListItem>();
    public static InternalNewsAdminDetailItem ToAdminDetailItem(this InternalNewsPost entity) => entity.MapTo<InternalNewsPost, InternalNewsAdminDetailItem>();
    public static InternalNewsFeedItem ToFeedItem(this InternalNewsPost entity) => entity.MapTo<InternalNewsPost, InternalNewsFeedItem>();
    public static InternalNewsDetailItem ToDetailItem(this InternalNewsPost entity) => entity.MapTo<InternalNewsPost, InternalNewsDetailItem>();
    /// <summary>
    /// Unlike the other methods, this writes into a post the caller supplies instead of building a
    /// new item, and returns whatever MapTo returns for it.
    /// </summary>
    public static InternalNewsPost ApplyTo(this InternalNewsPostModel model, InternalNewsPost entity) => model.MapTo(entity);
    /// <summary>
    /// ToItem is overloaded for audiences and files, so the receiver's static type selects the
    /// target item.
    /// </summary>
    public static InternalNewsAudienceItem ToItem(this InternalNewsAudience entity) => entity.MapTo<InternalNewsAudience, InternalNewsAudienceItem>();
    public static InternalNewsFileItem ToItem(this InternalNewsFile entity) => entity.MapTo<InternalNewsFile, InternalNewsFileItem>();
}

/*
 * Declares the admin side of internal news posts, mostly on behalf of an InternalNewsActor:
 * search, detail, create-or-update, saving content blocks, publishing, unpublishing, archiving and
 * preview. Audience calls count recipients, list options and users, and resolve recipient user
 * ids. Time-driven calls take an explicit now for publishing due posts and archiving expired ones.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public interface IInternalNewsAdminService
{
    BlockProfileItem GetBlockProfile();

    Task<SmartTableResult<InternalNewsAdminListItem>> SearchAsync(
        SmartTableParam param,
        InternalNewsActor actor);

    Task<InternalNewsAdminDetailItem> GetAsync(
        int postId,
        InternalNewsActor actor);

    Task<InternalNewsResult> CreateOrUpdateAsync(
        InternalNewsPostModel model,
        InternalNewsActor actor);

    Task<InternalNewsResult> SaveBlocksAsync(
        int postId,
        IReadOnlyList<ProductBlockModel> blocks,
        InternalNewsActor actor);

    Task<InternalNewsResult> PublishAsync(
        int postId,
        InternalNewsPublishModel model,
        InternalNewsActor actor);

    Task<InternalNewsResult> UnpublishAsync(int postId, InternalNewsActor actor);
    Task<InternalNewsResult> ArchiveAsync(int postId, InternalNewsActor actor);

    /// <summary>
    /// The scope is nullable here but required in ResolveRecipientsAsync.
    /// </summary>
    Task<InternalNewsRecipientCountResult> PreviewRecipientCountAsync(
        IReadOnlyList<InternalNewsAudienceModel> audiences,
        InternalNewsAudienceScope? audienceScope,
        InternalNewsActor actor);

    Task<InternalNewsAudienceOptionsItem> GetAudienceOptionsAsync(InternalNewsActor actor);

    Task<List<InternalNewsUserOptionItem>> SearchAudienceUsersAsync(
        string keyword,
        InternalNewsActor actor);

    /// <summary>
    /// Unlike its neighbours, this takes no actor and works on stored audience entities rather than
    /// models.
    /// </summary>
    Task<List<int>> ResolveRecipientsAsync(
        InternalNewsAudienceScope audienceScope,
        IReadOnlyCollection<Lada.Framework.Data.Domains.InternalNews.InternalNewsAudience> audiences);

    Task<InternalNewsDetailItem> PreviewAsync(
        int postId,
        InternalNewsActor actor);

    /// <summary>
    /// PublishDueAsync returns an int count. ListDuePostIdsAsync followed by PublishScheduledAsync
    /// for each id lets a caller publish one post at a time and read a bool per post.
    /// </summary>
    Task<int> PublishDueAsync(DateTimeOffset now);

    Task<List<int>> ListDuePostIdsAsync(DateTimeOffset now);

    Task<bool> PublishScheduledAsync(int postId, DateTimeOffset now);

    Task<int> ArchiveExpiredAsync(DateTimeOffset now);
}

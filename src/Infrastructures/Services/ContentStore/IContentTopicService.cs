/*
 * Declares the topic contract: paged SmartTable search, filtered listing through
 * ContentTopicListRequest, batch creation and status changes. Both writes are attributed to a
 * ContentActor and wrapped in ContentStoreResult.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public interface IContentTopicService
{
    Task<SmartTableResult<ContentTopicItem>> Search(SmartTableParam param);
    Task<List<ContentTopicItem>> List(ContentTopicListRequest request);
    /// <summary>
    /// Takes the whole list of topics in one call and returns one create-result model for the
    /// batch.
    /// </summary>
    Task<ContentStoreResult<ContentTopicCreateResultModel>> Create(List<ContentTopicModel> topics, ContentActor actor);
    Task<ContentStoreResult<ContentTopicItem>> UpdateStatus(ContentTopicStatusModel model, ContentActor actor);
}

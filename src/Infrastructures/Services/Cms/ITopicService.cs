/*
 * Declares topic administration and block publishing: search, save, lookup by id or by system
 * name, delete, the block profile for a system name, and publishing and preview-token issuing,
 * which both take the acting user's id and name.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public interface ITopicService
    {
        public Task<SmartTableResult<TopicItem>> Search(SmartTableParam param);
        public Task<TopicResult> CreateOrUpdate(TopicModel model);
        public Task<TopicModel> GetById(int topicId);
        /// <summary>SystemName -> TopicId. Dung boi ZoneProvider.</summary>
        public Task<int> GetIdBySystemName(string systemName);
        public Task<BaseResult> DeleteAsync(int topicId);
        /// <summary>Profile khoi noi dung cho 1 Topic (san loc + ban mac dinh).</summary>
        BlockProfileItem GetBlockProfile(string systemName);
        /// <summary>
        /// expectedDraftVersion defaults to null, so callers may publish without passing a version;
        /// it is the only optional argument on this interface.
        /// </summary>
        Task<TopicPublishResult> PublishBlocksAsync(int topicId, int userId, string userName, string expectedDraftVersion = null);
        Task<TopicPreviewResult> IssuePreviewTokenAsync(int topicId, int userId, string userName);
    }
}

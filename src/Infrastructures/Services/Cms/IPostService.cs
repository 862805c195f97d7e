/*
 * Declares post administration: paged search, create-or-update, lookup and delete by post id,
 * status change, and a list of agency options.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public interface IPostService
    {
        public Task<SmartTableResult<PostItem>> Search(SmartTableParam param);
        public Task<PostResult> CreateOrUpdate(PostModel model);
        public Task<PostModel> GetById(int postId);
        public Task<BaseResult> Delete(int postId);
        /// <summary>
        /// Unlike the menu status change, the new status travels inside PostStatusModel instead of
        /// as a separate argument.
        /// </summary>
        public Task<BaseResult> UpdatePostStatus(PostStatusModel model);
        /// <summary>
        /// Danh sách ATVSTP active cho FE dropdown. Get All theo PiPage convention.
        /// </summary>
        Task<List<PostAgencyOption>> AgencyOptions();
    }
}

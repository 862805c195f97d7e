using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Tags, their inline creation from forms, and clearing the tag links of posts, products and
    /// job posts.
    /// </summary>
    public interface ITagService
    {
        /// <summary>
        /// Autocomplete cho form Post: search Tag active theo keyword, return max 20 (FE select2
        /// tu chen option "+ Tao moi" khi search khong thay).
        /// </summary>
        Task<List<TagItem>> TagAutocomplete(string keyword);

        /// <summary>
        /// Paged admin list, unlike the 20-item limit of autocomplete.
        /// </summary>
        public Task<SmartTableResult<TagItem>> Search(SmartTableParam param);

        /// <summary>
        /// Tao Tag moi inline tu form Post (auto-generate UrlRecord). Caller phai check Name khong
        /// trung trong scope tenant truoc.
        /// </summary>
        Task<Tag> CreateAsync(string name, int createdBy, string createdByUserName);

        /// <summary>
        /// Tao nhieu Tag cung luc (dung cho multi-select dropdown co the tao moi).
        /// Bo qua nhung Name rong/null. Tra list entity (existing + vua tao dan).
        /// </summary>
        Task<List<Tag>> CreateAsync(List<string> tagNames, int createdBy, string createdByUserName);

        /// <summary>
        /// Xoa tat ca ProductTag link cua 1 Product (dung khi update Product - rebuild lai danh sach).
        /// </summary>
        Task<BaseResult> RemoveProductTagByProductIdAsync(int productId);

        /// <summary>
        /// Xoa tat ca PostTag link cua 1 Post (dung khi update Post - rebuild lai danh sach).
        /// </summary>
        Task<BaseResult> RemovePostTagByPostIdAsync(int postId);

        /// <summary>
        /// Xoa tat ca JobPostTag link cua 1 JobPost (dung khi update JobPost - rebuild lai).
        /// </summary>
        Task<BaseResult> RemoveJobPostTagByJobPostIdAsync(int jobPostId);
    }
}

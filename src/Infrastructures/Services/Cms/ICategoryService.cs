/*
 * Declares content category administration: paged search, a keyword-filtered tree,
 * create-or-update, lookup and delete, each keyed by an integer category id.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public interface ICategoryService
    {
        public Task<SmartTableResult<CategoryItem>> Search(SmartTableParam param);
        /// <summary>
        /// contentType defaults to ContentType.Article, so a call that passes only a keyword gets
        /// the tree for that content type.
        /// </summary>
        public Task<List<CategoryTreeItem>> GetTree(
            string keyword,
            ContentType contentType = ContentType.Article
        );
        public Task<CategoryResult> CreateOrUpdate(CategoryModel model);
        public Task<CategoryModel> GetById(int CategoryId);
        public Task<BaseResult> Delete(int CategoryId);
    }
}

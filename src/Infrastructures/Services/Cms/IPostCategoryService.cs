/*
 * Declares one call that removes post-category links for a post id and returns a BaseResult.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public interface IPostCategoryService
    {
        public Task<BaseResult> RemovePostCategoryByPostIdAsync(int postId);
    }
}

/*
 * Deletes every post-category link row for one post through the repository and reports failure as
 * a result value instead of throwing.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public class PostCategoryService : IPostCategoryService
    {
        private readonly IRepository<PostCategory> _postCategoryRepository;
        public PostCategoryService(IRepository<PostCategory> postCategoryRepository)
        {
            _postCategoryRepository = postCategoryRepository;
        }
        public async Task<BaseResult> RemovePostCategoryByPostIdAsync(int postId)
        {
            var result = new BaseResult();
            // ToList loads the matches before any removal starts, and because it runs outside the
            // try, a query error reaches the caller rather than becoming a failure result.
            var postCategories = _postCategoryRepository.Query().Where(pt => pt.PostId == postId).ToList();
            try
            {
                if (postCategories != null && postCategories.Any())
                    foreach (var postCategory in postCategories)
                    {
                        // Removals run one at a time; if one throws, the remaining rows are
                        // skipped.
                        await _postCategoryRepository.RemoveAsync(postCategory);
                    }
            }
            catch (Exception ex)
            {
                result.Result = Result.Failure;
                result.Message = ex.Message;
            }
            // With no matching rows, the untouched new BaseResult is returned.
            return result;
        }


    }
}

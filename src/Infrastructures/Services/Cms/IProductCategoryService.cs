/*
 * Declares one call that removes product-category links for a product id and returns a BaseResult.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public interface IProductCategoryService
    {
        public Task<BaseResult> RemoveProductCategoryByProductIdAsync(int productId);
    }
}

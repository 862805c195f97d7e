/*
 * Deletes every product-category row linked to one product through the injected repository and
 * reports an exception as an error result rather than rethrowing it.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public class ProductCategoryService : IProductCategoryService
    {
        private readonly IRepository<ProductCategory> _productCategoryRepository;
        public ProductCategoryService(IRepository<ProductCategory> productCategoryRepository)
        {
            _productCategoryRepository = productCategoryRepository;  
        }

        public async Task<BaseResult> RemoveProductCategoryByProductIdAsync(int productId)
        {
            var result = new BaseResult();

            // The query is materialised before the try block, so an exception thrown while
            // querying reaches the caller instead of becoming an error result.
            var productCategoryLst = _productCategoryRepository.Query().Where(pt => pt.ProductId == productId).ToList();

            try
            {
                // When no rows match, nothing is removed and the new BaseResult is returned
                // unchanged.
                if (productCategoryLst != null && productCategoryLst.Any())
                {
                    foreach (var productCategory in productCategoryLst)
                    {
                        // Rows are removed one per awaited call; an exception stops the loop,
                        // leaving later rows unprocessed.
                        await _productCategoryRepository.RemoveAsync(productCategory);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is copied into the result, and the method returns
                // normally.
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }
    }
}

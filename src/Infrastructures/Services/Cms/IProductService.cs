using Lada.Framework.DTO;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Products, route city autocomplete and the block profile for the product screen.
    /// </summary>
    public interface IProductService
    {
        public Task<SmartTableResult<ProductItem>> Search(SmartTableParam param);
        public Task<ProductModel> GetById(int productId);
        /// <summary>
        /// Create and update share one call.
        /// </summary>
        public Task<ProductResult> CreateOrUpdate(ProductModel model);
        public Task<BaseResult> DeleteAsync(int productId);

        /// <summary>
        /// Autocomplete tinh de o FE 2 input Diem xuat phat / Diem den (format SGN-QTH-Lam Dong).
        /// Tra tinh co Level = 2 (Tinh/Thanh pho) hoac 3 (Xa/Phuong).
        /// </summary>
        Task<ProductRouteCityOptions> RouteCityOptions(string name);

        /// <summary>Profile khoi noi dung cho screen San pham (san loc va form ban mac dinh).</summary>
        Soldevel.BackEnd.Infrastructures.DTO.Items.Cms.BlockProfileItem GetBlockProfile();
    }
}

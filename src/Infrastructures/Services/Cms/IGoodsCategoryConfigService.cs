/*
 * Declares goods category config administration: paged search, lookups, listing active configs,
 * create-or-update, delete, and an attribute fee total returned as a decimal.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

public interface IGoodsCategoryConfigService
{
    Task<SmartTableResult<GoodsCategoryConfigItem>> Search(SmartTableParam param);

    Task<GoodsCategoryConfigItem> GetById(int id);

    /// <summary>
    /// Looks up by category id, whereas GetById takes the config's own id.
    /// </summary>
    Task<GoodsCategoryConfigItem> GetByCategoryId(int categoryId);

    Task<List<GoodsCategoryConfigItem>> GetAllActive();

    Task<BaseResult> CreateOrUpdate(GoodsCategoryConfigModel model);

    Task<BaseResult> Delete(int id);

    // Tinh tong phi thuoc tinh theo cac option user da tick (max 1/nhom).
    Task<decimal> CalculateAttributeFee(int categoryId, List<Lada.Framework.DTO.SelectedGoodsAttributeModel> selected);
}

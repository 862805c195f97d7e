using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Phuc vu render script trong Module (boi TagHelpers).
    /// </summary>
    public interface IScriptConfigService
    {
        /// <summary>
        /// With the default false, inactive scripts are returned as well.
        /// </summary>
        Task<List<ScriptConfig>> GetAllAsync(bool onlyActive = false);
        Task<ScriptConfig> GetByIdAsync(int id);
        /// <summary>
        /// Create and Update below give the two paths separately as well.
        /// </summary>
        Task<ScriptConfigResult> CreateOrUpdate(ScriptConfigModel model);
        /// <summary>
        /// Returns no result, so a failure can only surface as an exception.
        /// </summary>
        Task DeleteAsync(int id);

        /// <summary>
        /// Phuc vu trang Quan ly script (Cms).
        /// </summary>
        Task<SmartTableResult<ScriptConfigItem>> Search(SmartTableParam param);
        Task<ScriptConfigResult> Create(ScriptConfigModel model);
        Task<ScriptConfigResult> Update(ScriptConfigModel model);
    }
}

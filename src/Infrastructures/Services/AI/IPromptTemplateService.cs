using Soldevel.BackEnd.Infrastructures.DTO.Models.AI;
using Lada.Framework.Data.Domains.AI;

namespace Soldevel.BackEnd.Infrastructures.Services.AI
{
    /// <summary>
    /// Service quản lý Prompt Template
    /// </summary>
    public interface IPromptTemplateService
    {
        /// <summary>
        /// Tìm kiếm có phân trang cho SmartTable
        /// </summary>
        Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.AI.PromptTemplateItem>> SearchAsync(Lada.Framework.DTO.SmartTable.SmartTableParam param);

        /// <summary>
        /// Lấy Template theo ID
        /// </summary>
        Task<Soldevel.BackEnd.Infrastructures.DTO.Items.AI.PromptTemplateItem> GetByIdAsync(int id);

        /// <summary>
        /// Tạo mới hoặc cập nhật Template
        /// </summary>
        Task<Soldevel.BackEnd.Infrastructures.DTO.Items.AI.PromptTemplateItem> CreateOrUpdateAsync(PromptTemplateModel model);

        /// <summary>
        /// Xóa Template
        /// </summary>
        Task<bool> DeleteAsync(int id);

        /// <summary>
        /// Bật/tắt trạng thái Template
        /// </summary>
        Task<bool> ToggleActiveAsync(int id);
    }
}

using Soldevel.BackEnd.Infrastructures.DTO.Items.Settings;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Settings;

/// <summary>
/// Service Phiên bản ứng dụng (CallPathVersion).
/// </summary>
public interface ICallPathVersionService
{
    /// <summary>
    /// Lấy theo id (full).
    /// </summary>
    Task<CallPathVersionModel?> GetByIdAsync(int id);

    /// <summary>
    /// Tạo mới / cập nhật theo Id.
    /// </summary>
    Task<BaseResult> CreateOrUpdateAsync(CallPathVersionModel model);

    /// <summary>
    /// Xoá theo id.
    /// </summary>
    Task<BaseResult> DeleteAsync(int id);

    /// <summary>
    /// SmartTable search.
    /// </summary>
    Task<SmartTableResult<CallPathVersionItem>> SearchAsync(SmartTableParam param);

    /// <summary>
    /// Lấy full danh sách phiên bản cho dropdown.
    /// </summary>
    Task<List<CallPathVersionItem>> GetAllAsync();
}

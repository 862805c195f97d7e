using Soldevel.BackEnd.Infrastructures.DTO.Items.Settings;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Settings;

/// <summary>
/// Service Luồng - Công Việc (CallPath).
/// </summary>
public interface ICallPathService
{
    /// <summary>
    /// Lấy theo id (full).
    /// </summary>
    Task<CallPathModel?> GetByIdAsync(int id);

    /// <summary>
    /// Tạo mới / cập nhật theo Id.
    /// </summary>
    Task<BaseResult> CreateOrUpdateAsync(CallPathModel callPath);

    /// <summary>
    /// Xoá theo id.
    /// </summary>
    Task<BaseResult> DeleteAsync(int id);

    /// <summary>
    /// SmartTable search.
    /// </summary>
    Task<SmartTableResult<CallPathItem>> SearchAsync(SmartTableParam param);

    /// <summary>
    /// Sao chép toàn bộ Luồng - Công Việc từ phiên bản nguồn sang phiên bản đích.
    /// </summary>
    /// <param name="sourceVersionId">ID phiên bản nguồn cần sao chép</param>
    /// <param name="targetVersionId">ID phiên bản đích nhận dữ liệu sao chép</param>
    /// <param name="updatedBy">ID người thực hiện</param>
    /// <param name="updatedByUserName">Tên người thực hiện</param>
    Task<BaseResult> CopyToVersionAsync(int sourceVersionId, int targetVersionId, int updatedBy, string? updatedByUserName);

    /// <summary>
    /// Lấy tất cả, lọc tuỳ chọn theo phiên bản và build.
    /// </summary>
    Task<List<CallPathGetAllItem>> GetAllAsync(string? version = null, string? build = null);
}

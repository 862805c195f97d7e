using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Route catalogue. Create and update share one entry point, and delete is soft, so the row stays
/// after Delete.
/// </summary>
public interface IRouteService
{
    /// <summary>
    /// Tìm kiếm tuyến đường với SmartTable param
    /// </summary>
    Task<SmartTableResult<RouteItem>> Search(SmartTableParam param);

    /// <summary>
    /// Tạo mới hoặc cập nhật tuyến đường
    /// </summary>
    /// <param name="model">Dữ liệu tuyến đường</param>
    /// <returns>Kết quả thao tác</returns>
    Task<RouteResult> CreateOrUpdate(RouteModel model);

    /// <summary>
    /// Lấy thông tin chi tiết của một tuyến đường theo RouteId
    /// </summary>
    /// <param name="routeId">ID tuyến đường</param>
    /// <returns>Thông tin tuyến đường</returns>
    Task<RouteModel?> GetById(int routeId);

    /// <summary>
    /// Xóa tuyến đường (soft delete)
    /// </summary>
    /// <param name="routeId">ID tuyến đường cần xóa</param>
    /// <returns>Kết quả thao tác</returns>
    Task<BaseResult> Delete(int routeId);
}

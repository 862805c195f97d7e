using Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Settings;

/// <summary>
/// Service cấu hình version gate của ứng dụng di động.
/// </summary>
public interface IMobileAppGateService
{
    /// <summary>
    /// Lấy version gate đang cấu hình.
    /// </summary>
    Task<MobileAppGateModel> GetAsync();

    /// <summary>
    /// Lưu version gate.
    /// </summary>
    Task<BaseResult> SaveAsync(MobileAppGateModel model, int userId, string? userName);
}

using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Rewards;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Rewards;

/// <summary>
/// Automatic penalty settings. There is one current config, which is read, updated and paused, and
/// there is also a list of configs managed by id. Every change passes the acting user.
/// </summary>
public interface IAutoPenaltyConfigService
{
    /// <summary>
    /// Lấy cấu hình tự động hiện hành.
    /// </summary>
    Task<AutoPenaltyConfigModel?> GetCurrentConfig();

    /// <summary>
    /// Cập nhật cấu hình tự động.
    /// </summary>
    Task<BaseResult> UpdateConfig(AutoPenaltyConfigModel model, CurrentUser currentUser);

    /// <summary>
    /// Tạm dừng hoặc tiếp tục quét hệ thống.
    /// </summary>
    Task<BaseResult> TogglePause(bool isPaused, string pauseReason, CurrentUser currentUser);
    
    // ─── Multi-Config Management ───

    /// <summary>
    /// Truy xuất danh sách cấu hình phạt theo dạng bảng.
    /// </summary>
    Task<SmartTableResult<AutoPenaltyConfigItem>> Search(SmartTableParam param);

    /// <summary>
    /// Truy xuất cấu hình phạt theo mã.
    /// </summary>
    Task<AutoPenaltyConfigModel?> GetById(int id);

    /// <summary>
    /// Tạo/Cập nhật cấu hình phạt.
    /// </summary>
    Task<BaseResult> CreateOrUpdate(AutoPenaltyConfigModel model, CurrentUser currentUser);

    /// <summary>
    /// Xóa cấu hình phạt.
    /// </summary>
    Task<BaseResult> Delete(int id, CurrentUser currentUser);
}

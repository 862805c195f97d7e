using Soldevel.BackEnd.Infrastructures.DTO.Results.AppConfig;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;

namespace Soldevel.BackEnd.Infrastructures.Services
{
    /// <summary>
    /// Service nghiệp vụ cấu hình hệ thống: tìm kiếm SmartTable, tạo/sửa giá trị, xoá cấu hình và làm mới cache.
    /// </summary>
    public interface IAppConfigManagementService
    {
        /// <summary>
        /// Tìm kiếm cấu hình theo SmartTable.
        /// </summary>
        Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.AppConfig.AppConfigItem>> Search(Lada.Framework.DTO.SmartTable.SmartTableParam param);

        /// <summary>
        /// Tạo mới hoặc cập nhật giá trị cấu hình.
        /// </summary>
        Task<AppConfigResult> CreateOrUpdate(CreateAppConfigModel model);

        /// <summary>
        /// Lấy cấu hình theo Id cho form chỉnh sửa.
        /// </summary>
        Task<CreateAppConfigModel?> GetById(int id);

        /// <summary>
        /// Xoá một cấu hình theo Id.
        /// </summary>
        Task<Lada.Framework.DTO.BaseResult> Delete(int id);

        /// <summary>
        /// Tải lại danh sách cấu hình từ CSDL vào cache để cập nhật ngay sau khi admin sửa dòng CSDL thủ công.
        /// </summary>
        Task<Lada.Framework.DTO.BaseResult> ReloadCache();
    }

    /// <summary>
    /// Service áp dụng cấu hình trên tiến trình API: nạp vào cache ứng dụng và đọc giá trị cho các service khác dùng.
    /// </summary>
    public interface IAppConfigService : Lada.Framework.Infrastructures.Services.IAppConfigService
    {
        /// <summary>
        /// Lấy giá trị cấu hình bằng khóa, null nếu không tìm thấy.
        /// </summary>
        Task<string> GetConfigValueAsync(string key);

        /// <summary>
        /// Load tất cả cấu hình từ DB và gán vào cache của ứng dụng.
        /// </summary>
        Task LoadConfigsToCacheAsync();
    }
}

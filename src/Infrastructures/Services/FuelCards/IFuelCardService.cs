using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

/// <summary>
/// Fuel cards, their debt, the handover to drivers and the log of activity on each card.
/// </summary>
public interface IFuelCardService
{
    /// <summary>
    /// Tìm kiếm thẻ xăng/dầu với pagination
    /// </summary>
    Task<SmartTableResult<FuelCardItem>> Search(SmartTableParam param);

    /// <summary>
    /// Lấy thẻ xăng/dầu theo ID
    /// </summary>
    Task<FuelCardItem?> GetByIdAsync(int id);

    /// <summary>
    /// Lấy thẻ xăng/dầu theo mã QR
    /// </summary>
    Task<FuelCardItem?> GetByQrCodeAsync(string qrCode);

    /// <summary>
    /// Tạo mới hoặc cập nhật thẻ xăng/dầu
    /// </summary>
    /// <param name="model">Dữ liệu thẻ xăng/dầu</param>
    /// <param name="currentUser">Thông tin user hiện tại</param>
    /// <returns>Kết quả thao tác</returns>
    Task<BaseResult> CreateOrUpdateAsync(FuelCardModel model, CurrentUser currentUser);

    /// <summary>
    /// Xóa thẻ xăng/dầu (chỉ nếu chưa có bản ghi nạp xăng)
    /// </summary>
    Task<BaseResult> DeleteAsync(int id, CurrentUser currentUser);

    /// <summary>
    /// Lấy danh sách thẻ đang hoạt động
    /// </summary>
    Task<List<FuelCardItem>> GetActiveCardsAsync();

    /// <summary>
    /// Lấy tổng công nợ
    /// </summary>
    Task<decimal> GetTotalDebtAsync();

    /// <summary>
    /// Returns fuel card options for a picker; keyword may be null.
    /// </summary>
    Task<List<FuelCardOptionItem>> SugFuelCard(string? keyword);

    /// <summary>
    /// Lấy lịch sử hoạt động của thẻ xăng (nạp, xác nhận giao dịch, đấu nối)
    /// </summary>
    Task<List<FuelCardHistoryItem>> GetHistoryAsync(int fuelCardId);

    /// <summary>
    /// Fuel card currently held by the given driver.
    /// </summary>
    Task<DriverFuelCardItem> GetMyFuelCardAsync(int userId);

    /// <summary>
    /// Driver xác nhận nhận thẻ xăng từ admin
    /// </summary>
    Task<BaseResult> ConfirmReceiveFuelCardAsync(int handoverId, List<Microsoft.AspNetCore.Http.IFormFile>? files, string? notes, Lada.Framework.Infrastructures.CurrentUser currentUser);

    /// <summary>
    /// Admin thu hồi thẻ xăng từ driver
    /// </summary>
    Task<BaseResult> ReturnFuelCardAsync(int fuelCardId, List<Microsoft.AspNetCore.Http.IFormFile>? files, string? notes, Lada.Framework.Infrastructures.CurrentUser currentUser);

    /// <summary>
    /// Tính toán lại công nợ của thẻ xăng (chạy background job)
    /// </summary>
    Task RecalculateDebtAsync(int fuelCardId);
}

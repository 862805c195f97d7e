using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Pulls VAT invoices from the Misa API. The scheduled entry points run on the day before the
/// current one.
/// </summary>
public interface IVatInvoiceSyncService
{
    /// <summary>
    /// Đồng bộ hóa đơn từ API Misa trong khoảng thời gian
    /// </summary>
    /// <param name="fromDate">Từ ngày</param>
    /// <param name="toDate">Đến ngày</param>
    /// <param name="syncType">Loại đồng bộ: Manual hoặc Auto</param>
    /// <param name="userId">ID user thực hiện (null nếu auto)</param>
    /// <param name="invoiceDirection">Chiều hóa đơn: 1 = Bán ra (Output), 2 = Mua vào (Input)</param>
    Task<BaseResult> SyncInvoicesFromAPI(
        DateTimeOffset fromDate,
        DateTimeOffset toDate,
        string syncType = "Manual",
        int? userId = null,
        int invoiceDirection = 1);

    /// <summary>
    /// Đồng bộ hóa đơn bán ra của ngày hôm qua (dùng cho Hangfire job)
    /// </summary>
    Task<BaseResult> SyncYesterdayInvoices();

    /// <summary>
    /// Đồng bộ hóa đơn mua vào của ngày hôm qua (dùng cho Hangfire job)
    /// </summary>
    Task<BaseResult> SyncYesterdayPurchaseInvoices();

    #region GetLastSyncInfo

    /// <summary>
    /// Lấy thông tin về lần đồng bộ gần nhất
    /// </summary>
    Task<VatInvoiceSyncInfo> GetLastSyncInfo();

    #endregion
}

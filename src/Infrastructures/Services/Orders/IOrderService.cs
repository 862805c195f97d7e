using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Filters.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Updates;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    /// <summary>
    /// Scopes an agency user can filter orders by; values are stored as numbers, so keep them
    /// stable.
    /// </summary>
    public enum OrderAgencyScope
    {
        ExpectPickup = 1,
        PickedUp = 2,
        ExpectDelivery = 3,
        ReceivedFromHub = 4,
        CreatedByStaff = 5
    }

    public interface IOrderService
    {
        /// <summary>
        /// apiKey identifies the calling integration for orders created through the API.
        /// </summary>
        Task<OrderResult> Create(OrderModel model, string apiKey);

        /// <summary>
        /// Search filters results to what userId may see; SearchByAgency limits them to the user's
        /// agency scope.
        /// </summary>
        Task<SmartTableResult<OrderItem>> Search(SmartTableParam param, int userId);

        Task<SmartTableResult<OrderItem>> SearchByAgency(SmartTableParam param, int userId);

        /// <summary>
        /// Returns which OrderAgencyScope lists the user's agency can view.
        /// </summary>
        Task<OrderAgencyScopeInfo> GetAgencyScopeAsync(int userId);

        /// <summary>
        /// Load single-package order detail by barcode. Keeps multi-unit fields null — single
        /// unit is kept in the legacy single-COD shape. Internal callers only.
        /// </summary>
        Task<OrderDetailModel> OrderDetailByCode(string code, Lada.Framework.Infrastructures.CurrentUser currentUser);

        /// <summary>
        /// Same as <see cref="OrderDetailByCode"/> but also populates UnitSummary, UnitDetails and
        /// the multi-COD breakdown fields. Use only where the caller needs the multi-unit data.
        /// </summary>
        Task<OrderDetailWithUnitsModel> OrderDetailByCodeWithUnits(string code, Lada.Framework.Infrastructures.CurrentUser currentUser);

        /// <summary>
        /// Báo bưu tá đã lấy hàng: REQUESTED → TakeId (TAKE). Agency-driven “lấy hàng tại khách”, không mobile scan.
        /// </summary>
        Task<OrderTrackResult> PickupAsync(UpdateStatusModel model);

        /// <summary>
        /// Cancel and RemoveCancel both take an UpdateStatusModel and can undo each other.
        /// </summary>
        Task<BaseResult> Cancel(UpdateStatusModel model);

        /// <summary>
        /// Remove cancel status from an order
        /// </summary>
        Task<BaseResult> RemoveCancel(UpdateStatusModel model);

        /// <summary>
        /// Export orders to Excel with filter support
        /// </summary>
        Task<OrderExcelExportResult> ExportOrdersAsync(OrderExcelExportModel model);

        /// <summary>
        /// Returns the entity itself rather than a DTO, for services that work on the domain model.
        /// </summary>
        Task<Lada.Framework.Data.Domains.Orders.Order> GetByIdAsync(int orderId);

        /// <summary>
        /// Lấy chi tiết order cho Tab "Thông tin chung" (query từng cái + AddressNote).
        /// </summary>
        Task<OrderDetailGeneralModel> GetOrderDetailGeneral(int orderId);

        /// <summary>
        /// Same general tab as GetOrderDetailGeneral, looked up by barcode instead of id.
        /// </summary>
        Task<OrderDetailGeneralModel> GetOrderDetailGeneralByCode(string code);

        /// <summary>
        /// Chuẩn hóa bộ lọc đơn trước tra cứu thường và đơn hủy.
        /// </summary>
        Task<OrderListFilter> PrepareOrderListFilterAsync(OrderListFilter filter);
    }
}

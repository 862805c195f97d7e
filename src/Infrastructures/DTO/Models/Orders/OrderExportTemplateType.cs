namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    /// <summary>
    /// Mẫu dữ liệu khi xuất đơn hàng ra Excel.
    /// Không phải loại đơn vận chuyển (RouteType) — đó là thuộc tính riêng từng đơn, quyết định tuyến tổ chức vận hành.
    /// </summary>
    public enum OrderExportTemplateType
    {
        /// <summary>
        /// The numbers are what is stored and sent, so new templates go after 7. Custom stays 99 to
        /// keep the gap.
        /// </summary>
        Finance = 1,
        Operations = 2,
        Logistics = 3,
        Reporting = 4,
        Customer = 5,
        Basic = 6,
        Full = 7,
        Custom = 99
    }
}

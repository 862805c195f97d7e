using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model cho việc xuất Excel danh sách đơn hàng khách có thể chuyển khoản
    /// </summary>
    public class CustomerTransferableOrdersExcelExportModel : BaseModel<int>
    {
        /// <summary>
        /// ID khách hàng
        /// </summary>
        public int CustomerId { get; set; }

        /// <summary>
        /// Tên file Excel
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Đường dẫn file root
        /// </summary>
        public string? FolderPath { get; set; }

        /// <summary>
        /// Kiểm tra validation
        /// </summary>
        /// <returns>Danh sách lỗi validation</returns>
        public List<string> Validate()
        {
            // CustomerId is not nullable, so a request that omits it binds to 0 and fails the
            // check below.
            var errors = new List<string>();

            // Validate CustomerId
            if (this.CustomerId <= 0)
            {
                // Zero and negative IDs both fail. Whether the customer actually exists is not
                // checked here.
                errors.Add("ID khách hàng không hợp lệ");
            }

            // This is the only rule. FileName and FolderPath are not validated here, unlike the
            // other export models.
            return errors;
        }

        /// <summary>
        /// Bao gồm thông tin khách hàng
        /// </summary>
        public bool IncludeCustomerInfo { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin địa chỉ
        /// </summary>
        public bool IncludeAddressInfo { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin trạng thái
        /// </summary>
        public bool IncludeStatusInfo { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin tài chính
        /// </summary>
        public bool IncludeFinancialInfo { get; set; } = true;
    }

    /// <summary>
    /// Model chứa thông tin tổng quan về đơn hàng có thể chuyển khoản của khách hàng
    /// </summary>
    public class CustomerTransferableOrdersModel
    {
        /// <summary>
        /// Thông tin khách hàng
        /// </summary>
        public CustomerInfoModel Customer { get; set; } = new CustomerInfoModel();

        /// <summary>
        /// Danh sách đơn hàng có thể chuyển khoản
        /// </summary>
        public List<TransferPaymentBillOrderItem> Orders { get; set; } = new List<TransferPaymentBillOrderItem>();

        /// <summary>
        /// Tổng số đơn hàng có thể chuyển khoản
        /// </summary>
        public int TotalOrders => this.Orders.Count;

        /// <summary>
        /// Tổng giá trị các đơn hàng có thể chuyển khoản
        /// </summary>
        public decimal TotalAmount => this.Orders.Sum(o => o.TransferFeeAmount);
    }
}

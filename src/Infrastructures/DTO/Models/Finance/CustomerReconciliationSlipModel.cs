using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model cho việc tạo phiếu đối soát khách hàng
    /// </summary>
    public class CreateCustomerReconciliationSlipModel
    {
        /// <summary>
        /// ID khách hàng
        /// </summary>
        [Required]
        public int CustomerId { get; set; }

        /// <summary>
        /// Danh sách ID đơn hàng được chọn
        /// </summary>
        [Required]
        public List<int> OrderIds { get; set; } = new List<int>();

        /// <summary>
        /// Số tài khoản ngân hàng của khách hàng
        /// </summary>
        public string? BankAccountNumber { get; set; }

        /// <summary>
        /// Tên chủ tài khoản
        /// </summary>
        public string? BankAccountHolderName { get; set; }

        /// <summary>
        /// Mã ngân hàng
        /// </summary>
        public string? BankCode { get; set; }

        /// <summary>
        /// Tên ngân hàng
        /// </summary>
        public string? BankName { get; set; }

        /// <summary>
        /// Tên chi nhánh (nếu có, để xuất Excel)
        /// </summary>
        public string? BankBranchName { get; set; }

        /// <summary>
        /// Địa chỉ chi nhánh (nếu có, để xuất Excel)
        /// </summary>
        public string? BankBranchAddress { get; set; }

        /// <summary>
        /// Ghi chú nội bộ
        /// </summary>
        public string InternalNote { get; set; } = string.Empty;
        /// <summary>
        /// Danh sách tệp đính kèm (tùy chọn khi tạo)
        /// </summary>
        public List<IFormFile> Files { get; set; } = new List<IFormFile>();
    }

    /// <summary>
    /// Model cho việc từ chối phiếu đối soát
    /// </summary>
    public class RejectCustomerReconciliationSlipModel
    {
        /// <summary>
        /// ID phiếu đối soát
        /// </summary>
        [Required]
        public int Id { get; set; }

        /// <summary>
        /// Lý do từ chối
        /// </summary>
        [Required(ErrorMessage = "Vui lòng nhập lý do từ chối")]
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Model cho việc hoàn thành phiếu đối soát
    /// </summary>
    public class CompleteCustomerReconciliationSlipModel
    {
        /// <summary>
        /// ID phiếu đối soát
        /// </summary>
        [Required]
        public int Id { get; set; }

        /// <summary>
        /// URL ảnh chứng từ
        /// </summary>
        public string ProofImageUrl { get; set; } = string.Empty;

        /// <summary>
        /// Ghi chú hoàn thành
        /// </summary>
        public string Note { get; set; } = string.Empty;
    }
}

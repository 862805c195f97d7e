using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model cho việc xuất Excel phiếu đối soát khách hàng
    /// </summary>
    public class CustomerReconciliationSlipExcelExportModel : BaseModel<int>
    {
        /// <summary>
        /// Tên file Excel
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Danh sách ID phiếu đối soát cần xuất (nếu xuất theo lựa chọn)
        /// </summary>
        public List<int>? CustomerReconciliationSlipIds { get; set; }

        /// <summary>
        /// Lọc từ ngày
        /// </summary>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Lọc đến ngày
        /// </summary>
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Lọc theo ID khách hàng
        /// </summary>
        public int? CustomerId { get; set; }

        /// <summary>
        /// Lọc theo trạng thái (0: Draft, 1: Pending, 2: Completed, 3: Canceled)
        /// </summary>
        public int? Status { get; set; }

        /// <summary>
        /// Lọc theo loại phiếu (0: Receivable, 1: Payable)
        /// </summary>
        public int? Type { get; set; }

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
            // All checks run and their messages are collected, so one call can return several
            // errors. An empty list means the export request passed.
            var errors = new List<string>();

            // Validate date range
            if (this.FromDate.HasValue && this.ToDate.HasValue && this.FromDate.Value > this.ToDate.Value)
            {
                // This only applies when both ends are set. An open-ended range, or one with no
                // dates at all, is accepted. Equal dates pass.
                errors.Add("Ngày bắt đầu không được lớn hơn ngày kết thúc");
            }

            // Validate CustomerReconciliationSlipIds
            if (this.CustomerReconciliationSlipIds != null && this.CustomerReconciliationSlipIds.Any(id => id <= 0))
            {
                // A null list means the export uses the filters instead. An empty list passes, and
                // so do duplicate IDs. Any ID of zero or below rejects the whole list.
                errors.Add("Danh sách ID phiếu đối soát chứa giá trị không hợp lệ");
            }

            // Validate FileName
            if (!string.IsNullOrEmpty(this.FileName))
            {
                var invalidChars = Path.GetInvalidFileNameChars();
                // The invalid-character set comes from the host OS, so a name accepted on one
                // platform may be rejected on another. A null or empty name skips this check.
                if (this.FileName.IndexOfAny(invalidChars) >= 0)
                {
                    errors.Add("Tên file chứa ký tự không hợp lệ");
                }
            }

            // Nothing here checks FolderPath, CustomerId, Status or Type.
            return errors;
        }

        /// <summary>
        /// Bao gồm chi tiết đơn hàng
        /// </summary>
        public bool IncludeOrderDetails { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin phê duyệt
        /// </summary>
        public bool IncludeApprovalInfo { get; set; } = true;

        /// <summary>
        /// Bao gồm ghi chú
        /// </summary>
        public bool IncludeNotes { get; set; } = true;
    }
}

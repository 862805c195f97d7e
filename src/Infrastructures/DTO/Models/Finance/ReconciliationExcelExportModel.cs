using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model cho việc xuất Excel đối soát
    /// </summary>
    public class ReconciliationExcelExportModel : BaseModel<int>
    {
        /// <summary>
        /// Tên file Excel
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Danh sách ID đối soát cần xuất (nếu xuất theo lựa chọn)
        /// </summary>
        public List<int>? ReconciliationIds { get; set; }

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
        /// Đường dẫn file root
        /// </summary>
        public string? FolderPath { get; set; }

        /// <summary>
        /// Kiểm tra validation
        /// </summary>
        /// <returns>Danh sách lỗi validation</returns>
        public List<string> Validate()
        {
            // All checks run and every message is collected. An empty list means the request is
            // valid.
            var errors = new List<string>();

            // Validate date range
            if (this.FromDate.HasValue && this.ToDate.HasValue && this.FromDate.Value > this.ToDate.Value)
            {
                // The order is only compared when both dates are present. Either end may be left
                // open, and equal dates pass.
                errors.Add("Ngày bắt đầu không được lớn hơn ngày kết thúc");
            }

            // Validate ReconciliationIds
            if (this.ReconciliationIds != null && this.ReconciliationIds.Any(id => id <= 0))
            {
                // A null list means export by filter. An empty list or duplicates pass. One ID of
                // zero or below fails the whole list. The message text is shared with the slip
                // export.
                errors.Add("Danh sách ID phiếu đối soát chứa giá trị không hợp lệ");
            }

            // Validate FileName
            if (!string.IsNullOrEmpty(this.FileName))
            {
                // The invalid-character set depends on the OS the server runs on. Null or empty
                // FileName skips the check.
                var invalidChars = Path.GetInvalidFileNameChars();
                if (this.FileName.IndexOfAny(invalidChars) >= 0)
                {
                    errors.Add("Tên file chứa ký tự không hợp lệ");
                }
            }

            // CustomerId, Status and FolderPath are not validated here.
            return errors;
        }

        /// <summary>
        /// Bao gồm chi tiết đơn hàng
        /// </summary>
        public bool IncludeOrderDetails { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin chuyển khoản
        /// </summary>
        public bool IncludeTransferInfo { get; set; } = true;

        /// <summary>
        /// Bao gồm ghi chú
        /// </summary>
        public bool IncludeNotes { get; set; } = true;
    }
}

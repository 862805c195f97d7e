using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model chi tiết phiếu chuyển khoản
    /// </summary>
    public class TransferPaymentBillDetailModel : BaseModel<int>
    {
        /// <summary>
        /// Mã phiếu chuyển khoản
        /// </summary>
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// ID khách hàng
        /// </summary>
        public int CustomerId { get; set; }

        /// <summary>
        /// Tên khách hàng
        /// </summary>
        public string CustomerName { get; set; } = string.Empty;

        /// <summary>
        /// Số điện thoại khách hàng
        /// </summary>
        public string CustomerPhone { get; set; } = string.Empty;

        /// <summary>
        /// Email khách hàng
        /// </summary>
        public string CustomerEmail { get; set; } = string.Empty;

        /// <summary>
        /// Địa chỉ khách hàng
        /// </summary>
        public string CustomerAddress { get; set; } = string.Empty;

        /// <summary>
        /// Tổng số tiền các đơn hàng
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// Tổng số tiền đã định dạng
        /// </summary>
        public string TotalAmountFormatted => CurrencyHelper.FormatCurrency(this.TotalAmount);

        /// <summary>
        /// Số lượng đơn hàng
        /// </summary>
        public int OrderCount { get; set; }

        /// <summary>
        /// Trạng thái phiếu (0: Draft, 1: Pending, 2: Approved, 3: Completed, 4: Canceled)
        /// </summary>
        public TransferPaymentBillStatus Status { get; set; }

        /// <summary>
        /// Tên trạng thái
        /// </summary>
        public string StatusName => EnumHelper.GetDescription(this.Status);

        /// <summary>
        /// Mức độ ưu tiên (0: Low, 1: Normal, 2: High, 3: Urgent)
        /// </summary>
        public TransferPaymentBillPriority Priority { get; set; }

        /// <summary>
        /// Tên mức độ ưu tiên
        /// </summary>
        public string PriorityName => EnumHelper.GetDescription(this.Priority);

        /// <summary>
        /// Số tài khoản ngân hàng công ty nhận
        /// </summary>
        public string CompanyBankAccountNumber { get; set; } = string.Empty;

        /// <summary>
        /// Tên chủ tài khoản công ty
        /// </summary>
        public string CompanyBankAccountHolderName { get; set; } = string.Empty;

        /// <summary>
        /// Mã ngân hàng công ty
        /// </summary>
        public string CompanyBankCode { get; set; } = string.Empty;

        /// <summary>
        /// Tên ngân hàng công ty
        /// </summary>
        public string CompanyBankName { get; set; } = string.Empty;

        /// <summary>
        /// Tên chi nhánh ngân hàng công ty
        /// </summary>
        public string CompanyBankBranchName { get; set; } = string.Empty;

        /// <summary>
        /// Địa chỉ chi nhánh ngân hàng công ty
        /// </summary>
        public string CompanyBankBranchAddress { get; set; } = string.Empty;

        /// <summary>
        /// Ghi chú
        /// </summary>
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// ID người phê duyệt
        /// </summary>
        public int? ApprovedBy { get; set; }

        /// <summary>
        /// Tên tài khoản người phê duyệt
        /// </summary>
        public string ApprovedByUsername { get; set; } = string.Empty;

        /// <summary>
        /// Ngày phê duyệt
        /// </summary>
        public DateTimeOffset? ApprovedDate { get; set; }

        /// <summary>
        /// Ngày phê duyệt hiển thị
        /// </summary>
        public string ApprovedDateDisplay
        {
            // This is computed on every read and has no setter, so it is never bound from input.
            get
            {
                // When there is no approval date the property returns an empty string rather than
                // null, so exports and views can print it directly.
                if (!this.ApprovedDate.HasValue)
                {
                    return "";
                }
                // The date is formatted with the current culture and the offset's own local time,
                // not converted. The pattern gives day/month/year and 24-hour time, so 3 PM shows
                // as 15:00.
                return this.ApprovedDate.Value.ToString("dd/MM/yyyy HH:mm");
            }
        }

        /// <summary>
        /// Thông tin chuyển khoản
        /// </summary>
        public string TransferInfo { get; set; } = string.Empty;

        /// <summary>
        /// ID giao dịch liên quan
        /// </summary>
        public Guid? TransactionId { get; set; }

        /// <summary>
        /// Danh sách đơn hàng trong phiếu
        /// </summary>
        public List<TransferPaymentBillOrderItem> Orders { get; set; } = new List<TransferPaymentBillOrderItem>();

        /// <summary>
        /// URL media
        /// </summary>
        public string MediaUrl { get; set; } = string.Empty;

        /// <summary>
        /// ID media
        /// </summary>
        public Guid? MediaId { get; set; }

        /// <summary>
        /// Có thể chỉnh sửa không
        /// </summary>
        public bool CanEdit { get; set; }

        /// <summary>
        /// Có thể hủy không
        /// </summary>
        public bool CanCancel { get; set; }

        /// <summary>
        /// Có thể phê duyệt không
        /// </summary>
        public bool CanApprove { get; set; }
    }

    /// <summary>
    /// Model cho việc xuất Excel phiếu chuyển khoản
    /// </summary>
    public class TransferPaymentBillExcelExportModel : BaseModel<int>
    {
        /// <summary>
        /// Tên file Excel
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Danh sách ID phiếu chuyển khoản cần xuất (nếu xuất theo lựa chọn)
        /// </summary>
        public List<int>? TransferPaymentBillIds { get; set; }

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
        /// Lọc theo trạng thái (0: Draft, 1: Pending, 2: Approved, 3: Completed, 4: Canceled)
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
            // Validate date range
            var errors = new List<string>();
            // The order is only compared when both dates are present. Either end may be open, and
            // equal dates pass. DateTime kinds are not normalised before comparing.
            if (this.FromDate.HasValue && this.ToDate.HasValue && this.FromDate.Value > this.ToDate.Value)
            {
                errors.Add("Ngày bắt đầu không được lớn hơn ngày kết thúc");
            }

            // Validate TransferPaymentBillIds
            if (this.TransferPaymentBillIds != null && this.TransferPaymentBillIds.Any(id => id <= 0))
            {
                // A null list means export by filter. An empty list or duplicates pass. Any ID of
                // zero or below rejects the list.
                errors.Add("Danh sách ID phiếu chuyển khoản chứa giá trị không hợp lệ");
            }

            // Validate FileName
            if (!string.IsNullOrEmpty(this.FileName))
            {
                // The invalid-character set is OS-dependent. A null or empty FileName skips this
                // check.
                var invalidChars = Path.GetInvalidFileNameChars();
                if (this.FileName.IndexOfAny(invalidChars) >= 0)
                {
                    errors.Add("Tên file chứa ký tự không hợp lệ");
                }
            }

            // CustomerId, Status and FolderPath are not validated. An empty list means the export
            // request is valid.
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

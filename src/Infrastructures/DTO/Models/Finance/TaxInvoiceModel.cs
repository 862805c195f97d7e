using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model tạo hóa đơn thuế từ phiếu đối soát khách hàng
    /// </summary>
    public class CreateTaxInvoiceModel : BaseModel<int>
    {
        /// <summary>
        /// ID phiếu đối soát khách hàng
        /// </summary>
        [Required(ErrorMessage = "ID phiếu đối soát là bắt buộc")]
        public int CustomerReconciliationSlipId { get; set; }

        /// <summary>
        /// ID thông tin VAT khách hàng lựa chọn
        /// </summary>
        [Required(ErrorMessage = "ID thông tin VAT là bắt buộc")]
        public int VatInfoId { get; set; }

        /// <summary>
        /// Ghi chú
        /// </summary>
        [MaxLength(2048, ErrorMessage = "Ghi chú không được vượt quá 2048 ký tự")]
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// Kiểm tra validation
        /// </summary>
        /// <returns>Danh sách lỗi validation</returns>
        public List<string> Validate()
        {
            // [Required] on an int never fails, because a missing value binds to 0. These explicit
            // checks for values of zero or below cover that case.
            var errors = new List<string>();

            if (this.CustomerReconciliationSlipId <= 0)
            {
                errors.Add("ID phiếu đối soát không hợp lệ");
            }

            // Like the slip ID, a missing VatInfoId arrives as 0 and is only caught here.
            if (this.VatInfoId <= 0)
            {
                errors.Add("ID thông tin VAT không hợp lệ");
            }

            // The length of Note is enforced only by its MaxLength attribute, not by this method.
            return errors;
        }
    }

    /// <summary>
    /// Model cập nhật trạng thái hóa đơn thuế (Draft hoặc Issued)
    /// </summary>
    public class UpdateTaxInvoiceStatusModel : BaseModel<int>
    {
        /// <summary>
        /// ID hóa đơn thuế
        /// </summary>
        [Required(ErrorMessage = "ID hóa đơn thuế là bắt buộc")]
        public int TaxInvoiceId { get; set; }

        /// <summary>
        /// Số hóa đơn
        /// </summary>
        [MaxLength(50, ErrorMessage = "Số hóa đơn không được vượt quá 50 ký tự")]
        public string InvoiceNumber { get; set; } = string.Empty;

        /// <summary>
        /// Ngày xuất hóa đơn
        /// </summary>
        public DateTimeOffset? InvoiceDate { get; set; }

        /// <summary>
        /// Trạng thái cập nhật (TaxInvoiceStatus.Draft hoặc TaxInvoiceStatus.Issued)
        /// </summary>
        [Required(ErrorMessage = "Trạng thái là bắt buộc")]
        [Range(2, 3, ErrorMessage = "Trạng thái phải là Draft (2) hoặc Issued (3)")]
        public int Status { get; set; }

        /// <summary>
        /// Danh sách tệp đính kèm (PDF)
        /// </summary>
        public List<IFormFile>? Files { get; set; }

        /// <summary>
        /// Kiểm tra validation
        /// </summary>
        /// <returns>Danh sách lỗi validation</returns>
        public List<string> Validate()
        {
            // Errors are collected rather than returned early, so an invalid status can be
            // reported together with the missing invoice fields.
            var errors = new List<string>();

            if (this.TaxInvoiceId <= 0)
            {
                errors.Add("ID hóa đơn thuế không hợp lệ");
            }

            // This mirrors the [Range(2, 3)] attribute, so the rule still holds when only this
            // method is called.
            if (this.Status != 2 && this.Status != 3)
            {
                errors.Add("Trạng thái phải là Draft (2) hoặc Issued (3)");
            }

            // Khi cập nhật sang Draft hoặc Issued, InvoiceNumber và InvoiceDate là bắt buộc
            if (this.Status >= 2)
            {
                // An invalid status above 3 also passes the >= 2 test. For example, Status 5 with
                // no number yields both the status error and this one.
                if (string.IsNullOrWhiteSpace(this.InvoiceNumber))
                {
                    errors.Add("Số hóa đơn là bắt buộc khi cập nhật sang Draft hoặc Issued");
                }
                // The check is for null only. Any date value is accepted, with no range check.
                if (this.InvoiceDate == null)
                {
                    errors.Add("Ngày xuất hóa đơn là bắt buộc khi cập nhật sang Draft hoặc Issued");
                }

                // Chỉ cho phép upload 1 file PDF
                if (this.Files != null && this.Files.Count > 1)
                {
                    // Only the number of files is limited here. The file type and size are not
                    // checked. Null or empty Files passes.
                    errors.Add("Chỉ được upload 1 file PDF");
                }
            }

            // An empty list means the status update request is valid.
            return errors;
        }
    }
}

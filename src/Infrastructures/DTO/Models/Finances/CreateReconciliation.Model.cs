using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Domains.Finance;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Model tạo đối soát công nợ mới
/// </summary>
public class CreateReconciliationModel
{
    /// <summary>
    /// ID khách hàng (chủ hàng) cần tạo đối soát
    /// </summary>
    [Required(ErrorMessage = "Vui lòng chọn khách hàng")]
    public int CustomerId { get; set; }

    /// <summary>
    /// Từ ngày - Xác định khoảng thời gian đối soát
    /// </summary>
    [Required(ErrorMessage = "Vui lòng chọn từ ngày")]
    public DateTimeOffset FromDate { get; set; }

    /// <summary>
    /// Đến ngày - Xác định khoảng thời gian đối soát
    /// </summary>
    [Required(ErrorMessage = "Vui lòng chọn đến ngày")]
    public DateTimeOffset ToDate { get; set; }

    /// <summary>
    /// Danh sách ID đơn hàng cần đối soát (tối thiểu 1 đơn hàng)
    /// </summary>
    [Required(ErrorMessage = "Vui lòng chọn ít nhất một đơn hàng")]
    [MinLength(1, ErrorMessage = "Vui lòng chọn ít nhất một đơn hàng")]
    public List<int> OrderIds { get; set; } = [];

    /// <summary>
    /// Ghi chú thêm về đối soát
    /// </summary>
    [MaxLength(1024, ErrorMessage = "Ghi chú không được vượt quá 1024 ký tự")]
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Tự động xác nhận ngay khi tạo (không cần duyệt)
    /// </summary>
    public bool AutoConfirm { get; set; }

    // Thông tin chuyển khoản (optional - có thể để trống để dùng thông tin mặc định từ Customer)

    /// <summary>
    /// Số tài khoản ngân hàng
    /// </summary>
    [MaxLength(64, ErrorMessage = "Số tài khoản không được vượt quá 64 ký tự")]
    public string BankAccountNumber { get; set; } = string.Empty;

    /// <summary>
    /// Tên chủ tài khoản
    /// </summary>
    [MaxLength(256, ErrorMessage = "Tên chủ tài khoản không được vượt quá 256 ký tự")]
    public string BankAccountHolderName { get; set; } = string.Empty;

    /// <summary>
    /// Mã ngân hàng (VD: VCB, ACB, TCB...)
    /// </summary>
    [MaxLength(16, ErrorMessage = "Mã ngân hàng không được vượt quá 16 ký tự")]
    public string BankCode { get; set; } = string.Empty;

    /// <summary>
    /// Tên ngân hàng
    /// </summary>
    [MaxLength(256, ErrorMessage = "Tên ngân hàng không được vượt quá 256 ký tự")]
    public string BankName { get; set; } = string.Empty;

    /// <summary>
    /// Tên chi nhánh ngân hàng
    /// </summary>
    [MaxLength(256, ErrorMessage = "Tên chi nhánh không được vượt quá 256 ký tự")]
    public string BankBranchName { get; set; } = string.Empty;

    /// <summary>
    /// Địa chỉ chi nhánh ngân hàng
    /// </summary>
    [MaxLength(512, ErrorMessage = "Địa chỉ chi nhánh không được vượt quá 512 ký tự")]
    public string BankBranchAddress { get; set; } = string.Empty;

    /// <summary>
    /// Thông tin chuyển khoản (VD: "Thanh toán công nợ tháng 11")
    /// </summary>
    [MaxLength(1024, ErrorMessage = "Thông tin chuyển khoản không được vượt quá 1024 ký tự")]
    public string TransferInfo { get; set; } = string.Empty;

    // Thông tin người tạo

    /// <summary>
    /// Người tạo đối soát (được tự động lấy từ CurrentManager)
    /// </summary>
    public int CreatedBy { get; set; }

    /// <summary>
    /// Username người tạo (được tự động lấy từ CurrentManager)
    /// </summary>
    public string CreatedByUsername { get; set; } = string.Empty;

    /// <summary>
    /// VAT info của khách cho đối soát này. Mặc định lấy từ Customer gốc; admin có thể override
    /// để dùng VAT info của racker cụ thể (nếu khách có nhiều racker xuất hoá đơn khác nhau).
    /// Null = không có VAT.
    /// </summary>
    public int? VatInfoId { get; set; }

    /// <summary>
    /// Loại đối tượng đối soát: Customer (mặc định) hoặc Driver (tài xế, backend-only).
    /// </summary>
    public ReconciliationType Type { get; set; } = ReconciliationType.Customer;

    /// <summary>
    /// Validate request
    /// </summary>
    public List<string> Validate()
    {
        // Returns every failed rule rather than the first. An empty list means valid. The
        // attributes above are not re-read here, so these checks apply on their own.
        var errors = new List<string>();

        if (this.CustomerId <= 0)
        {
            errors.Add("Vui lòng chọn khách hàng");
        }

        // Equal dates also fail, so the period must have FromDate strictly before ToDate.
        if (this.FromDate >= this.ToDate)
        {
            errors.Add("Từ ngày phải nhỏ hơn đến ngày");
        }

        // Compared with the current time at validation, not end of day, so a ToDate even minutes
        // ahead of now is rejected.
        if (this.ToDate > DateTimeOffset.Now)
        {
            errors.Add("Đến ngày không được lớn hơn ngày hiện tại");
        }

        // Null and empty lists give the same message. A null list also skips the duplicate check
        // below.
        if (this.OrderIds == null || !this.OrderIds.Any())
        {
            errors.Add("Vui lòng chọn ít nhất một đơn hàng");
        }

        // Duplicates are found by count. For example, [3, 5, 3] has 2 distinct IDs against 3
        // entries, so it is rejected.
        if (this.OrderIds != null && this.OrderIds.Distinct().Count() != this.OrderIds.Count)
        {
            errors.Add("Danh sách đơn hàng có ID trùng lặp");
        }

        // Validate thông tin chuyển khoản nếu có
        if (!string.IsNullOrEmpty(this.BankAccountNumber))
        {
            // Bank details are all-or-nothing, keyed on the account number. Once one is given, the
            // holder, bank code and bank name become required. Branch fields stay optional.
            if (string.IsNullOrWhiteSpace(this.BankAccountHolderName))
            {
                errors.Add("Vui lòng nhập tên chủ tài khoản");
            }
            if (string.IsNullOrWhiteSpace(this.BankCode))
            {
                errors.Add("Vui lòng nhập mã ngân hàng");
            }
            if (string.IsNullOrWhiteSpace(this.BankName))
            {
                errors.Add("Vui lòng nhập tên ngân hàng");
            }
        }

        return errors;
    }
}

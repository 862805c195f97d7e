using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data.Domains.Finance;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Model chi tiết đối soát công nợ
/// </summary>
public class ReconciliationDetailModel
{
    /// <summary>
    /// ID đối soát
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Mã đối soát
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Khách hàng
    /// </summary>
    public CustomerItem? Customer { get; set; }

    /// <summary>
    /// Từ ngày
    /// </summary>
    public DateTimeOffset FromDate { get; set; }

    /// <summary>
    /// Đến ngày
    /// </summary>
    public DateTimeOffset ToDate { get; set; }

    /// <summary>
    /// Ngày chuyển khoản (nếu đã thực hiện)
    /// </summary>
    public DateTimeOffset? TransferDate { get; set; }

    /// <summary>
    /// Tổng tiền Cod
    /// </summary>
    public decimal TotalCodAmount { get; set; }

    /// <summary>
    /// Tổng phí vận chuyển
    /// </summary>
    public decimal TotalFeeAmount { get; set; }

    /// <summary>
    /// Số tiền thực nhận
    /// </summary>
    public decimal NetAmount { get; set; }

    /// <summary>
    /// Số đơn hàng
    /// </summary>
    public int OrderCount { get; set; }

    /// <summary>
    /// Trạng thái đối soát
    /// </summary>
    public ReconciliationStatus Status { get; set; }

    /// <summary>
    /// Trạng thái đối soát dạng text
    /// </summary>
    public string StatusStr { get; set; } = string.Empty;

    /// <summary>
    /// Loại đối soát (Customer/Driver)
    /// </summary>
    public ReconciliationType Type { get; set; }

    /// <summary>
    /// Loại đối soát dạng text
    /// </summary>
    public string TypeStr { get; set; } = string.Empty;

    /// <summary>
    /// ID VAT Info của thời điểm tạo đối soát (snapshot, không đổi kể cả khi customer đổi VAT sau).
    /// Null nếu đối soát này không có hoá đơn VAT.
    /// </summary>
    public int? VatInfoId { get; set; }

    /// <summary>
    /// Thông tin VAT chi tiết (join từ VatInfo). Null nếu VatInfoId null.
    /// </summary>
    public VatInfoItem? VatInfo { get; set; }

    /// <summary>
    /// Người tạo đối soát
    /// </summary>
    public string CreatedByUsername { get; set; } = string.Empty;

    /// <summary>
    /// Thời gian tạo
    /// </summary>
    public DateTimeOffset CreatedTime { get; set; }

    /// <summary>
    /// Người duyệt
    /// </summary>
    public string ApprovedByUsername { get; set; } = string.Empty;

    /// <summary>
    /// Người chuyển khoản
    /// </summary>
    public string TransferredByUsername { get; set; } = string.Empty;

    /// <summary>
    /// Ghi chú
    /// </summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Thông tin ngân hàng khách hàng
    /// </summary>
    public BankAccountInfo? BankAccount { get; set; }

    /// <summary>
    /// Thông tin chuyển khoản
    /// </summary>
    public string TransferInfo { get; set; } = string.Empty;

    /// <summary>
    /// Chi tiết đơn hàng
    /// </summary>
    public List<ReconciliationOrderItem> Orders { get; set; } = [];

    /// <summary>
    /// Khả năng chỉnh sửa
    /// </summary>
    public bool CanEdit => this.Status == ReconciliationStatus.Draft;

    /// <summary>
    /// Khả năng duyệt
    /// </summary>
    public bool CanConfirm { get; set; }

    /// <summary>
    /// Khả năng chuyển khoản
    /// </summary>
    public bool CanTransfer { get; set; }

    /// <summary>
    /// Khả năng hủy
    /// </summary>
    public bool CanCancel => this.Status == ReconciliationStatus.Draft
            || this.Status == ReconciliationStatus.Pending;
}

/// <summary>
/// Thông tin ngân hàng
/// </summary>
public class BankAccountInfo
{
    /// <summary>
    /// Số tài khoản
    /// </summary>
    public string AccountNumber { get; set; } = string.Empty;

    /// <summary>
    /// Tên chủ tài khoản
    /// </summary>
    public string AccountHolderName { get; set; } = string.Empty;

    /// <summary>
    /// Mã ngân hàng
    /// </summary>
    public string BankCode { get; set; } = string.Empty;

    /// <summary>
    /// Tên ngân hàng
    /// </summary>
    public string BankName { get; set; } = string.Empty;

    /// <summary>
    /// Chi nhánh
    /// </summary>
    public string BranchName { get; set; } = string.Empty;

    /// <summary>
    /// Địa chỉ chi nhánh
    /// </summary>
    public string BranchAddress { get; set; } = string.Empty;

    /// <summary>
    /// Thông tin hiển thị
    /// </summary>
    public string DisplayInfo => $"{this.AccountHolderName} - {this.AccountNumber} ({this.BankName})";
}

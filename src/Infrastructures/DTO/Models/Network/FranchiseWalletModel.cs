using Lada.Framework.Data.Domains.Network; // WalletEntryType

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

/// <summary>
/// Tạo bút toán điều chỉnh TAY cho ví nhượng quyền (Quyết định 5).
/// Mọi bút toán ledger khác do hệ thống sinh tự động, không qua endpoint này.
/// Dấu của bút toán luôn lấy từ EntryType cố định, KHÔNG cho client gửi Direction.
/// </summary>
public class FranchiseAdjustmentCreateModel
{
    /// <summary>
    /// Agency whose franchise wallet receives the manual entry.
    /// </summary>
    public int AgencyId { get; set; }

    /// <summary>
    /// Chỉ nhận 2 loại điều chỉnh tay:
    /// AdjustmentCredit (+tiền vào ví) | AdjustmentDebit (-trừ khỏi ví / lập công nợ).
    /// </summary>
    public WalletEntryType EntryType { get; set; }

    /// <summary>Số tiền luôn dương (>0). Dấu đã được quyết định bởi EntryType.</summary>
    public decimal Amount { get; set; }

    /// <summary>Lý do (kế toán/audit).</summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>Nếu có: gắn với đơn gốc (BR2.11 trả lại tiền). OrderId NULL nếu điều chỉnh tự do.</summary>
    public int? OrderId { get; set; }

    /// <summary>Bút toán gốc muốn đảo/điều chỉnh (dùng khi cần truy vết).</summary>
    public long? ReferenceEntryId { get; set; }

    /// <summary>Kỳ đối soát lập tại thời điểm điều chỉnh (có thể để trống, kế toán gộp sau).</summary>
    public int? SettlementId { get; set; }
}

/// <summary>Model đăng ký bật ví cho 1 đại lý.</summary>
public class FranchiseWalletEnableModel
{
    /// <summary>
    /// Agency to enable a wallet for.
    /// </summary>
    public int AgencyId { get; set; }
}

/// <summary>
/// Model sửa cấu hình ví (số dư tối thiểu, ngưỡng cảnh báo, định mức rút, hold, ngân hàng...).
/// </summary>
public class FranchiseWalletConfigModel
{
    /// <summary>Số dư tối thiểu (dưới ngưỡng này chặn đặt đơn mới). 0 = không kiểm tra.</summary>
    public decimal MinBalance { get; set; }

    /// <summary>Ngưỡng cảnh báo số dư thấp. 0 = không cảnh báo.</summary>
    public decimal WarningThreshold { get; set; }

    /// <summary>Số tiền rút tối thiểu (0 = không giới hạn).</summary>
    public decimal WithdrawMin { get; set; }

    /// <summary>Số lần rút tối đa / ngày (0 = không giới hạn).</summary>
    public int WithdrawPerDay { get; set; }

    /// <summary>Giá trị hold đơn chưa thu COD.</summary>
    public decimal HoldAmount { get; set; }

    /// <summary>Số TK ngân hàng (tự dùng cho rút tiền)</summary>
    public string? BankAccountNo { get; set; }

    /// <summary>Tên ngân hàng (hiển thị).</summary>
    public string? BankName { get; set; }

    /// <summary>Tên chủ TK.</summary>
    public string? BankHolder { get; set; }

    /// <summary>Số tài khoản ảo của đại lý.</summary>
    public string? VirtualAccountNo { get; set; }
}

/// <summary>Từ chối bút toán chờ duyệt.</summary>
public class FranchiseAdjustmentRejectModel
{
    /// <summary>
    /// Reason recorded when a pending entry is rejected; defaults to empty, not null.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Owning agency of a customer; null leaves the customer without an owning agency.
/// </summary>
public class CustomerOwnerAgencyModel
{
    public int? AgencyId { get; set; }
}

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

/// <summary>Model tạo yêu cầu rút tiền từ ví nhượng quyền (Quyết định 5, BR2.12).</summary>
public class FranchiseWithdrawalCreateModel
{
    /// <summary>
    /// Requested withdrawal amount; the wallet's WithdrawMin and WithdrawPerDay settings are where
    /// limits are configured, with 0 meaning no limit.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Optional note from the requester.
    /// </summary>
    public string? Note { get; set; }
}

/// <summary>Xác nhận đã chuyển khoản (Accounting).</summary>
public class FranchiseWithdrawalTransferModel
{
    /// <summary>Mã tham chiếu giao dịch chuyển khoản (UTR/mã ngân hàng)</summary>
    public string TransferRef { get; set; } = string.Empty;
}

/// <summary>Từ chối yêu cầu rút.</summary>
public class FranchiseWithdrawalRejectModel
{
    /// <summary>
    /// Reason recorded when a withdrawal request is rejected.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}

/// <summary>Ghi nhận tiền nạp vào ví nhượng quyền.</summary>
public class FranchiseDepositCreateModel
{
    /// <summary>
    /// Agency whose wallet the deposit is credited to.
    /// </summary>
    public int AgencyId { get; set; }

    /// <summary>
    /// Deposited amount; the sign is not carried here, the deposit is always a credit.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>Ngày giá trị của giao dịch.</summary>
    public DateTime ValueDate { get; set; }

    /// <summary>
    /// Optional transfer content as shown on the bank transaction.
    /// </summary>
    public string? Content { get; set; }

    /// <summary>Mã tham chiếu giao dịch ngân hàng.</summary>
    public string BankRef { get; set; } = string.Empty;
}

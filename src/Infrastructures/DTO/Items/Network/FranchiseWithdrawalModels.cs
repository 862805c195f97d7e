using System;
using System.Collections.Generic;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Một yêu cầu rút tiền.</summary>
public class FranchiseWithdrawalItem
{
    public int Id { get; set; }
    public int WalletId { get; set; }
    public int AgencyId { get; set; }
    public string AgencyCode { get; set; }
    public string AgencyName { get; set; }
    public decimal Amount { get; set; }
    public FranchiseWithdrawalStatus Status { get; set; }

    /// <summary>Nhãn tiếng Việt của trạng thái.</summary>
    public string StatusName { get; set; } = string.Empty;

    public DateTimeOffset RequestedAt { get; set; }
    public string RequestedByUserName { get; set; } = string.Empty;
    public string Note { get; set; }
    public string BankAccountNo { get; set; }
    public string BankName { get; set; }
    public string BankHolder { get; set; }

    /// <summary>Bút toán ghi khi chuyển tiền xong.</summary>
    public long? EntryId { get; set; }
    public string TransferredByUserName { get; set; }
    public DateTimeOffset? TransferredAt { get; set; }
    public string TransferRef { get; set; }
    public string RejectedReason { get; set; }

    /// <summary>Bút toán bù khi đã chuyển sai.</summary>
    public long? ReversalEntryId { get; set; }

    /// <summary>Bút toán bù đang chờ duyệt.</summary>
    public bool ReversalPendingApproval { get; set; }
}

/// <summary>Danh sách yêu cầu rút, kèm số sẽ được rút tối đa lúc mở màn hình.</summary>
public class FranchiseWithdrawalListItem
{
    /// <summary>
    /// AgencyId is nullable, so the list can be built without a single agency in scope.
    /// </summary>
    public int? AgencyId { get; set; }

    /// <summary>Số dư hiện tại.</summary>
    public decimal? Balance { get; set; }

    /// <summary>Số dư trừ phần giữ. Null nếu chưa bật ví.</summary>
    public decimal? MaxWithdrawable { get; set; }

    /// <summary>
    /// These limits come with the list so the screen can check a new request against them before
    /// submitting.
    /// </summary>
    public decimal? MinBalance { get; set; }
    public decimal? WithdrawMin { get; set; }
    public int? WithdrawPerDay { get; set; }
    public string BankLabel { get; set; }
    public List<FranchiseWithdrawalItem> Items { get; set; } = new List<FranchiseWithdrawalItem>();
}

/// <summary>Một khoản nộp tiền khớp sổ ngân hàng.</summary>
public class FranchiseDepositItem
{
    public int Id { get; set; }
    public int WalletId { get; set; }
    public int AgencyId { get; set; }
    public string AgencyCode { get; set; }
    public string AgencyName { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// The bank value date is a DateTime with no offset.
    /// </summary>
    public DateTime ValueDate { get; set; }
    public string BankRef { get; set; }
    public string Content { get; set; }
    public FranchiseDepositMatchMethod MatchMethod { get; set; }
    public FranchiseDepositStatus Status { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public string ConfirmedByUserName { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }
    /// <summary>
    /// The ledger entry created for this deposit. It is null until the deposit is posted.
    /// </summary>
    public long? EntryId { get; set; }

    /// <summary>Chỉ có khi đã xác nhận.</summary>
    public decimal? BalanceAfter { get; set; }
}

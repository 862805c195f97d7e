using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Lệnh rút tiền từ ví nhượng quyền về tài khoản ngân hàng của bưu cục.</summary>
public class FranchiseWalletWithdrawal : BaseEntityWithKey<int>
{
    public int WalletId { get; set; }
    public int AgencyId { get; set; }
    public decimal Amount { get; set; }
    public FranchiseWithdrawalStatus Status { get; set; }
    public DateTimeOffset RequestedAt { get; set; }
    public int RequestedBy { get; set; }
    public string RequestedByUserName { get; set; } = string.Empty;
    public string? Note { get; set; }

    // Bank account copied from the wallet when the request is made.
    public string? BankAccountNo { get; set; }
    public string? BankName { get; set; }
    public string? BankHolder { get; set; }

    /// <summary>The WithdrawalRequested wallet entry.</summary>
    public long? EntryId { get; set; }

    public int? TransferredBy { get; set; }
    public string? TransferredByUserName { get; set; }
    public DateTimeOffset? TransferredAt { get; set; }
    public string? TransferRef { get; set; }
    public string? RejectedReason { get; set; }

    /// <summary>The entry giving the money back when the request is rejected.</summary>
    public long? ReversalEntryId { get; set; }
}

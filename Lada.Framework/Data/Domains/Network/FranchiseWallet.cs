using System.ComponentModel.DataAnnotations.Schema;
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Ví của một bưu cục nhượng quyền: số dư, tạm giữ, ngưỡng rút/cảnh báo và tài khoản ngân hàng
/// nhận tiền rút. Dùng được khi Status là Enabled và EnabledAt đã có.
/// </summary>
public class FranchiseWallet : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public FranchiseWalletStatus Status { get; set; }
    public DateTimeOffset? OpenedAt { get; set; }

    public DateTimeOffset? EnabledAt { get; set; }
    public int? EnabledByUserId { get; set; }
    public string? EnabledByUserName { get; set; }

    public decimal BalanceAmount { get; set; }
    public decimal HoldAmount { get; set; }
    public decimal MinBalance { get; set; }
    public decimal WarningThreshold { get; set; }
    public decimal WithdrawMin { get; set; }
    public int WithdrawPerDay { get; set; }
    public string? WithdrawNote { get; set; }

    /// <summary>When set, the agency may not send goods out while its wallet is short.</summary>
    public bool BlockOutbound { get; set; }

    public string? BankAccountNo { get; set; }
    public string? BankName { get; set; }
    public string? BankBranch { get; set; }
    public string? BankHolder { get; set; }
    public string? VirtualAccountNo { get; set; }

    public DateTimeOffset? LastReconciledAt { get; set; }

    // Names the wallet-enable path writes the creation audit with.
    [NotMapped]
    public int AddedUserId { get => CreatedBy; set => CreatedBy = value; }

    [NotMapped]
    public string? AddedUserName { get => CreatedByUserName; set => CreatedByUserName = value; }

    [NotMapped]
    public DateTimeOffset AddedDate { get => CreatedTime.GetValueOrDefault(); set => CreatedTime = value; }
}

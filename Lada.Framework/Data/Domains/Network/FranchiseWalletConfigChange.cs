using System.ComponentModel.DataAnnotations.Schema;
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Một lần đổi cấu hình ví (ngưỡng, ngân hàng, chặn xuất ...), lưu để xem lịch sử.</summary>
public class FranchiseWalletConfigChange : BaseEntityWithKey<int>
{
    public int WalletId { get; set; }
    public int AgencyId { get; set; }
    public DateTimeOffset ChangedAt { get; set; }
    public int ChangedBy { get; set; }
    public string ChangedByUserName { get; set; } = string.Empty;

    /// <summary>What changed, one line a field.</summary>
    public string Changes { get; set; } = string.Empty;

    /// <summary>Ledger entry written with the change, when there was one.</summary>
    public long? FranchiseLedgerEntryId { get; set; }

    // Names the wallet-enable path writes with.
    [NotMapped]
    public int ChangedByUserId { get => ChangedBy; set => ChangedBy = value; }

    [NotMapped]
    public int AddedUserId { get => CreatedBy; set => CreatedBy = value; }

    [NotMapped]
    public string? AddedUserName { get => CreatedByUserName; set => CreatedByUserName = value; }
}

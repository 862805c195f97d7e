using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Tổng một loại bút toán trong phiếu quyết toán (làm lại mỗi lần cập nhật phiếu).</summary>
public class FranchiseSettlementTotal : BaseEntityWithKey<int>
{
    public int SettlementId { get; set; }
    public WalletEntryType EntryType { get; set; }
    public string EntryCode { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int EntryCount { get; set; }
}

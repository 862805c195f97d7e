using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Khoản nạp tiền vào ví nhượng quyền (đối chiếu theo sao kê ngân hàng).</summary>
public class FranchiseWalletDeposit : BaseEntityWithKey<int>
{
    public int WalletId { get; set; }
    public int AgencyId { get; set; }
    public decimal Amount { get; set; }
    public DateTime ValueDate { get; set; }
    public string? BankRef { get; set; }
    public string? Content { get; set; }
    public FranchiseDepositMatchMethod MatchMethod { get; set; }
    public FranchiseDepositStatus Status { get; set; }
    public int? ConfirmedBy { get; set; }
    public string? ConfirmedByUserName { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }

    /// <summary>The TopUp wallet entry.</summary>
    public long? EntryId { get; set; }
}

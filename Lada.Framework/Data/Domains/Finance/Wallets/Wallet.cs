using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance.Wallets;

/// <summary>
/// A user's wallet: the money the user holds for the company, by kind.
/// </summary>
public class Wallet : BaseEntityWithKey<int>
{
    public int UserId { get; set; }
    public User User { get; set; }
    public WalletType WalletType { get; set; }
    public WalletStatus WalletStatus { get; set; }
    public decimal Balance { get; set; }
}

/*
 * Wallet row on BaseItem<int> for one user, with type, status and balance; the user's names are
 * nullable.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// A wallet in the wallet list.
/// </summary>
public class WalletItem : BaseItem<int>
{
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public WalletType WalletType { get; set; }
    public WalletStatus WalletStatus { get; set; }
    public decimal Balance { get; set; }
}

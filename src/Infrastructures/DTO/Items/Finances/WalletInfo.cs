using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// The wallet a transaction moved, as shown with the transaction.
/// </summary>
public class WalletInfo
{
    public int Id { get; set; }
    public string OwnerName { get; set; }
    public string WalletType { get; set; }
    public decimal Balance { get; set; }
    public string Status { get; set; }
}

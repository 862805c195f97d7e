/*
 * Details one transaction: the optional transaction item, optional source and destination wallet
 * info, and its linked orders, empty by default.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class TransactionDetailResult : Lada.Framework.DTO.BaseResult
{
    public TransactionItem? Transaction { get; set; }
    public WalletInfo? SourceWallet { get; set; }
    public WalletInfo? DestinationWallet { get; set; }
    public List<TransactionOrderItem> Orders { get; set; } = [];
}

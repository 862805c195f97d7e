/*
 * Produces display text for wallet transactions: an emoji icon per transaction type, and a short
 * description that uses the stored text when present and otherwise a fixed label for the type.
 */
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public static class TransactionMappingHelpers
{
    /// <summary>
    /// Any type not listed here, including values added to the enum later, falls through to the
    /// generic card icon.
    /// </summary>
    public static string GetTransactionIcon(TransactionType transactionType)
    {
        return transactionType switch
        {
            TransactionType.DEPOSIT => "💰",
            TransactionType.WITHDRAW => "💸",
            TransactionType.ORDER_FEE => "📦",
            TransactionType.DRIVER_COLLECT => "🚛",
            TransactionType.RECONCILIATION => "📊",
            TransactionType.IMPORT => "👤",
            TransactionType.SWAP => "🔄",
            _ => "💳"
        };
    }

    public static string GetShortDescription(Transaction transaction)
    {
        if (!string.IsNullOrEmpty(transaction.Description))
        {
            // The result never exceeds 50 characters. A 60-character description keeps its first
            // 47 characters plus "...", which is 50 in total, while one of exactly 50 is returned
            // unchanged.
            return transaction.Description.Length > 50
                ? transaction.Description.Substring(0, 47) + "..."
                : transaction.Description;
        }

        // Reached only when Description is null or empty. Unlisted types get the generic wallet
        // label.
        return transaction.TransactionType switch
        {
            TransactionType.DEPOSIT => "Nạp tiền vào ví",
            TransactionType.WITHDRAW => "Rút tiền từ ví",
            TransactionType.ORDER_FEE => "Cước phí đơn hàng",
            TransactionType.DRIVER_COLLECT => "Thu tiền từ lái xe",
            TransactionType.RECONCILIATION => "Đối soát với khách hàng",
            TransactionType.IMPORT => "Thu tiền từ khách hàng",
            TransactionType.SWAP => "Chuyển tiền giữa ví",
            _ => "Giao dịch ví"
        };
    }
}

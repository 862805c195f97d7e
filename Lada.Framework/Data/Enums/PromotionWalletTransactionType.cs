using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại giao dịch ví khuyến mãi.
/// </summary>
public enum PromotionWalletTransactionType
{
    [Description("Cộng tiền")] Credit = 1,
    [Description("Trừ tiền")] Debit = 2,
}

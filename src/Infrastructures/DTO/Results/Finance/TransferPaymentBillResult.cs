using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

/// <summary>
/// Kết quả tạo biên bản chi tiền đổi soát
/// </summary>
public class TransferPaymentBillResult : BaseResultWithKey<int>
{
    /// <summary>
    /// The key comes from BaseResultWithKey&lt;int&gt;. TransactionId stays null when no
    /// transaction is linked.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public int ProcessedOrderCount { get; set; }
    public decimal TotalAmount { get; set; }
    public Guid? TransactionId { get; set; }
}

using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Amounts are carried as sent. Nothing here ties TotalAmount to CashAmount plus TransferAmount, or
/// to the sum over OrderList.
/// </summary>
public class CollectCashierModel : BaseModel<int>
{
    /// <summary>
    /// Tiền mặt
    /// </summary>
    public decimal CashAmount { get; set; }
    /// <summary>
    /// Chuyển khoản
    /// </summary>
    public decimal TransferAmount { get; set; }
    /// <summary>
    /// Tổng tiền
    /// </summary>
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// Ghi chú
    /// </summary>
    public string? Note { get; set; }
    /// <summary>
    /// Cod của Các đơn hàng
    /// </summary>
    public List<CollectCashierOrderModel>? OrderList { get; set; }
    public int FromUserId { get; set; }
    public decimal SourceFeeAmount { get; set; }
    public decimal DestFeeAmount { get; set; }
}

/// <summary>
/// One order inside a cashier collection, with the fees and COD amount collected for it.
/// </summary>
public class CollectCashierOrderModel : BaseModel<int>
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public decimal SourceFee { get; set; }
    public decimal DestFee { get; set; }
    public decimal CodAmount { get; set; }

}

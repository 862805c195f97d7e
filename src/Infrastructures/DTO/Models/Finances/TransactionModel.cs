/*
 * Describes one transaction keyed by a Guid: total, cash and transfer amounts, type, direction, a
 * date with offset, wallet ids, an optional cost category, text and the orders it covers. Each
 * TransactionOrderModel splits one order into cod, source fee and dest fee amounts. Nothing here
 * checks that any parts add up to Amount.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class TransactionModel : BaseModel<Guid>
{
    public decimal Amount { get; set; }
    public decimal CashAmount { get; set; }
    public decimal TransferAmount { get; set; }
    public TransactionType TransactionType { get; set; }
    public TransactionDirection TransactionDirection { get; set; }
    public DateTimeOffset TransactionDate { get; set; }
    public int WalletId { get; set; }
    public int? RelatedWalletId { get; set; }
    public int? CostCategoryId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public List<TransactionOrderModel> Orders { get; set; } = [];
}

public class TransactionOrderModel
{
    public int OrderId { get; set; }
    public decimal CodAmount { get; set; }
    public decimal SourceFeeAmount { get; set; }
    public decimal DestFeeAmount { get; set; }
}

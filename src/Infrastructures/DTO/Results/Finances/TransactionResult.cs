/*
 * Wraps one optional TransactionItem in a BaseResult.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class TransactionResult : BaseResult
{
    public TransactionItem? Transaction { get; set; }
}

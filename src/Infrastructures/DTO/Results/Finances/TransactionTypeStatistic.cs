namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

/// <summary>
/// Count and total of the transactions of one type.
/// </summary>
public class TransactionTypeStatistic
{
    public string TransactionType { get; set; }
    public int Count { get; set; }
    public decimal TotalAmount { get; set; }
}

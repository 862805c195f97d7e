namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// The money still held at the end of a day, and over how many orders.
/// </summary>
public class CashFlowClosingBalanceItem
{
    public DateTimeOffset Date { get; set; }
    public decimal Amount { get; set; }
    public int OrderCount { get; set; }
}

/*
 * Holds order counts and revenue in new, in-progress, done and cancelled buckets plus totals, and
 * adds them across rows with Sum.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class OrderRevenueStatusAmounts
{
  public int NewCount { get; set; }
  public decimal NewRevenue { get; set; }
  public int InProgressCount { get; set; }
  public decimal InProgressRevenue { get; set; }
  public int DoneCount { get; set; }
  public decimal DoneRevenue { get; set; }
  public int CancelledCount { get; set; }
  public decimal CancelledRevenue { get; set; }
  public int TotalCount { get; set; }
  public decimal TotalRevenue { get; set; }

  /// <summary>
  /// Adds each field on its own, so TotalCount is summed as stored rather than rebuilt from the
  /// buckets, and team or ward rows come back as a plain OrderRevenueStatusAmounts; empty input
  /// gives zeros, totals 3 and 2 give 5.
  /// </summary>
  public static OrderRevenueStatusAmounts Sum(IEnumerable<OrderRevenueStatusAmounts> rows)
  {
    var a = new OrderRevenueStatusAmounts();
    foreach (var r in rows)
    {
      a.NewCount += r.NewCount;
      a.NewRevenue += r.NewRevenue;
      a.InProgressCount += r.InProgressCount;
      a.InProgressRevenue += r.InProgressRevenue;
      a.DoneCount += r.DoneCount;
      a.DoneRevenue += r.DoneRevenue;
      a.CancelledCount += r.CancelledCount;
      a.CancelledRevenue += r.CancelledRevenue;
      a.TotalCount += r.TotalCount;
      a.TotalRevenue += r.TotalRevenue;
    }
    return a;
  }
}

using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// The annual interest rate of a vehicle loan for a range of its months.
/// </summary>
public class LoanInterestPeriod : BaseEntityWithKey<int>
{
    public int VehicleLoanId { get; set; }
    public int FromMonth { get; set; }
    public int ToMonth { get; set; }
    public decimal AnnualInterestRate { get; set; }
    public string? Notes { get; set; }
}

/*
 * Records the early settlement of a vehicle loan: the settlement date, the principal balance at
 * that date, status, total amount and the itemised fees in Fees.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// The early settlement of a vehicle loan.
/// </summary>
public class LoanSettlement : BaseEntityWithKey<int>
{
    public int VehicleLoanId { get; set; }
    public DateTimeOffset SettlementDate { get; set; }
    public decimal PrincipalBalanceAtSettlement { get; set; }
    public LoanSettlementStatus Status { get; set; }
    public string? Notes { get; set; }
    public ICollection<LoanSettlementFee> Fees { get; set; }
    /// <summary>
    /// TotalSettlementAmount is stored and is not summed from Fees here.
    /// </summary>
    public decimal TotalSettlementAmount { get; set; }
    public VehicleLoan VehicleLoan { get; set; }
}

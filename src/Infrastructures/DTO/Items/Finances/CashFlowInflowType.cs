namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Where the money of a cash flow inflow detail line came from.
/// </summary>
public enum CashFlowInflowType
{
    Fee = 1,
    CodCollection = 2,
    LoanRepayment = 3,
    OtherDeposit = 4,
}

/*
 * Bundles one reconciliation slip with its detail rows, logs, return-fee debts and customer bank
 * accounts, plus three flags for the actions offered. Unlike most results here, it does not derive
 * from BaseResult.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

public class CustomerReconciliationSlipResult
{
    /// <summary>
    /// Has no initializer, so it is null until assigned despite its non-nullable type.
    /// </summary>
    public CustomerReconciliationSlipItem Slip { get; set; }
    
    public List<CustomerReconciliationSlipDetailItem> Details { get; set; } = [];
    
    public List<CustomerReconciliationLogItem> Logs { get; set; } = [];
    
    public List<FranchiseReturnFeeDebtItem> ReturnFeeDebts { get; set; } = [];
    
    public List<CustomerBankAccountItem> CustomerBankAccounts { get; set; } = [];
    
    // Action flags
    public bool CanApprove { get; set; }
    public bool CanReject { get; set; }
    public bool CanComplete { get; set; }
}

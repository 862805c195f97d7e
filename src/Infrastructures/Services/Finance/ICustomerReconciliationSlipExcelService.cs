/*
 * Declares Excel exports for customer reconciliation slips: a slip list for a user, one slip's
 * detail, and reconciliable orders for a customer and user. All three take a
 * CustomerReconciliationSlipExcelExportModel and return the same export result type.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance;

public interface ICustomerReconciliationSlipExcelService
{
    Task<CustomerReconciliationSlipExcelExportResult> ExportCustomerReconciliationSlipsAsync(
        int userId,
        CustomerReconciliationSlipExcelExportModel model);

    Task<CustomerReconciliationSlipExcelExportResult> ExportCustomerReconciliationSlipDetailAsync(
        int slipId,
        CustomerReconciliationSlipExcelExportModel model);

    Task<CustomerReconciliationSlipExcelExportResult> ExportReconciliableOrdersAsync(
        int customerId,
        int userId,
        CustomerReconciliationSlipExcelExportModel model);
}

/*
 * Contract for exporting a single customer's orders as an Excel result.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances;

public interface ICustomerArExcelService
{
    Task<CustomerArExcelResult> ExportOrdersByCustomerAsync(int customerId);
}

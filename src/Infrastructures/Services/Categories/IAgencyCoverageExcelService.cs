/*
 * Exports agency coverage to an Excel result; the agency id list defaults to null.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Categories;

public interface IAgencyCoverageExcelService
{
    Task<AgencyCoverageExcelResult> ExportAsync(List<int>? agencyIds = null);
}

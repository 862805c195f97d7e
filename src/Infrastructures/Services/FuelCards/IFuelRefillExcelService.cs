/*
 * Declares an Excel export of fuel refills, driven by the table's search parameters.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public interface IFuelRefillExcelService
{
    Task<FuelRefillExcelExportResult> ExportFuelRefillsAsync(SmartTableParam param);
}

using OfficeOpenXml;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>Saves generated workbooks under the export folder and gives back their download address.</summary>
public interface IExcelFileService
{
    /// <summary>
    /// Saves the package as "{fileName}_{yyyyMMddHHmmss}.xlsx" in the area's folder ("orders",
    /// "reconciliations" ...), or below folderPath inside that area when given. The package is not
    /// disposed.
    /// </summary>
    Task<ExcelFileResult> SaveExcelFileAsync(ExcelPackage package, string fileName, string area, string? folderPath = null);
}

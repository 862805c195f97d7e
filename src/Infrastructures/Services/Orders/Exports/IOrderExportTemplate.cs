using System.Collections.Generic;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.DTO;
using OfficeOpenXml;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders.Exports
{
    /// <summary>
    /// Generic interface for order export templates
    /// </summary>
    /// <typeparam name="TExportItem">The specific export item type for this template</typeparam>
    public interface IOrderExportTemplate<TExportItem> where TExportItem : class
    {
        /// <summary>
        /// Template name for identification
        /// </summary>
        string TemplateName { get; }

        /// <summary>
        /// Template description
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Default worksheet name
        /// </summary>
        string DefaultWorksheetName { get; }

        /// <summary>
        /// Convert orders to export items specific to this template
        /// </summary>
        /// <param name="orders">List of orders to convert</param>
        /// <returns>List of export items</returns>
        Task<List<TExportItem>> ConvertOrdersToExportItemsAsync(List<Order> orders);

        /// <summary>
        /// Setup header row for the worksheet
        /// </summary>
        /// <param name="worksheet">Excel worksheet</param>
        void SetupHeaders(ExcelWorksheet worksheet);

        /// <summary>
        /// Fill data rows in the worksheet
        /// </summary>
        /// <param name="worksheet">Excel worksheet</param>
        /// <param name="exportItems">List of export items</param>
        Task FillDataAsync(ExcelWorksheet worksheet, List<TExportItem> exportItems);

        /// <summary>
        /// Format and style the worksheet
        /// </summary>
        /// <param name="worksheet">Excel worksheet</param>
        /// <param name="dataRowCount">Number of data rows</param>
        void FormatWorksheet(ExcelWorksheet worksheet, int dataRowCount);

        /// <summary>
        /// Validate if orders can be exported with this template
        /// </summary>
        /// <param name="orders">List of orders to validate</param>
        /// <returns>Validation result</returns>
        Task<BaseResult> ValidateDataAsync(List<Order> orders);

        /// <summary>
        /// Get default filename for this template
        /// </summary>
        /// <param name="prefix">Optional filename prefix</param>
        /// <returns>Default filename</returns>
        string GetDefaultFileName(string? prefix = null);
    }
}

using System.Collections.Generic;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders.Exports
{
    /// <summary>
    /// Exports orders through a named template; check IsTemplateSupported before asking for a
    /// template type.
    /// </summary>
    public interface IOrderExportService
    {
        /// <summary>
        /// Export orders to Excel using specified template
        /// </summary>
        /// <param name="model">Export request parameters</param>
        /// <returns>Export result holding the Excel file</returns>
        Task<OrderExportResult> ExportOrdersAsync(OrderExportModel model);

        /// <summary>
        /// Export orders with flexible filtering to Excel using specified template
        /// </summary>
        /// <param name="model">Export request parameters with filters</param>
        /// <returns>Export result holding the Excel file</returns>
        Task<OrderExportResult> ExportOrdersWithFilterAsync(OrderExportWithFilterModel model);

        /// <summary>
        /// Get list of available export templates
        /// </summary>
        /// <returns>List of template information</returns>
        List<OrderExportTemplateInfo> GetAvailableTemplates();

        /// <summary>
        /// Check if a template type is supported
        /// </summary>
        /// <param name="templateType">Template type to check</param>
        /// <returns>True if supported</returns>
        bool IsTemplateSupported(OrderExportTemplateType templateType);
    }
}

using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.DTO;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    /// <summary>
    /// Service interface for generating Excel cash flow reports
    /// </summary>
    public interface ICashFlowExcelReportService
    {
        /// <summary>
        /// Generate a cash flow report in Excel format
        /// </summary>
        /// <param name="request">Report generation request</param>
        /// <param name="userId">User ID for authorization</param>
        /// <returns>Excel file result</returns>
        Task<CashFlowExcelResult> GenerateExcelReportAsync(GenerateCashFlowExcelRequest request, int userId);
    }

    /// <summary>
    /// Result for Excel cash flow generation
    /// </summary>
    public class CashFlowExcelResult : BaseResult
    {
        /// <summary>
        /// The file location, name, size, record count and download link of a generated export.
        /// They are set only by implementations of GenerateExcelReportAsync.
        /// </summary>
        public string? FilePath { get; set; }
        public string? FileName { get; set; }
        public long FileSize { get; set; }
        public int TotalRecords { get; set; }
        public string? DownloadUrl { get; set; }
    }
}

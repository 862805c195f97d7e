using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using OfficeOpenXml;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Interface cho parser ngân hàng cụ thể
    /// </summary>
    public interface IBankSpecificParser
    {
        /// <summary>
        /// Parse Excel file của ngân hàng vào hệ thống theo cấu hình mapping
        /// </summary>
        Task<BankStatementParseResult> Parse(ExcelWorksheet worksheet, BankStatementImportModel model, int userId = 0, string userName = "System");
    }
}

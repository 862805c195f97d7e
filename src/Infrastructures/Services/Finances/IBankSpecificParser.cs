namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Interface cho các parser chuyên biệt của từng ngân hàng
    /// </summary>
    public interface IBankSpecificParser
    {
        /// <summary>
        /// Each bank has its own column layout; implementations read from row 2 and write to the
        /// repository while parsing.
        /// </summary>
        Task<Soldevel.BackEnd.Infrastructures.DTO.Models.Finances.BankStatementParseResult> Parse(
            OfficeOpenXml.ExcelWorksheet worksheet,
            Soldevel.BackEnd.Infrastructures.DTO.Models.Finances.BankStatementImportModel model,
            int userId = 0,
            string userName = "System");
    }
}

using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Interface cho service parse file sao kê ngân hàng
    /// </summary>
    public interface IBankStatementParser
    {
        /// <summary>
        /// Parse file sao kê ngân hàng theo mã ngân hàng
        /// </summary>
        Task<BankStatementParseResult> ParseBankStatement(BankStatementImportModel model, string bankCode, int userId = 0, string userName = "System");
    }
}

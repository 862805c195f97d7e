using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using OfficeOpenXml;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Đọc file sao kê Excel và chuyển cho parser của đúng ngân hàng (theo mã ngân hàng của tài
    /// khoản). Sheet đầu tiên của file là sheet sao kê.
    /// </summary>
    public class BankStatementParser : IBankStatementParser
    {
        private readonly IRepository<BankTransaction> _transactionRepository;

        public BankStatementParser(IRepository<BankTransaction> transactionRepository)
        {
            _transactionRepository = transactionRepository;
        }

        public async Task<BankStatementParseResult> ParseBankStatement(BankStatementImportModel model, string bankCode, int userId = 0, string userName = "System")
        {
            var parser = CreateParser(bankCode);
            if (parser == null)
            {
                var unsupported = new BankStatementParseResult();
                unsupported.ErrorMessages.Add($"Chưa hỗ trợ đọc sao kê của ngân hàng '{bankCode}'");
                return unsupported;
            }

            if (model.ExcelFile == null || model.ExcelFile.Length == 0)
            {
                var empty = new BankStatementParseResult();
                empty.ErrorMessages.Add("File sao kê trống");
                return empty;
            }

            using var stream = new MemoryStream();
            await model.ExcelFile.CopyToAsync(stream);
            stream.Position = 0;

            using var package = new ExcelPackage(stream);
            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
            if (worksheet == null)
            {
                var noSheet = new BankStatementParseResult();
                noSheet.ErrorMessages.Add("File sao kê không có sheet nào");
                return noSheet;
            }

            return await parser.Parse(worksheet, model, userId, userName);
        }

        /// <summary>
        /// The parser for a bank code, matched without regard to case; the seeded codes (TCB,
        /// Vietin, HDBank) and the usual short names of each bank are accepted.
        /// </summary>
        private IBankSpecificParser? CreateParser(string bankCode)
        {
            switch ((bankCode ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "TCB":
                case "TECHCOMBANK":
                    return new TechcombankParser(_transactionRepository);
                case "HDBANK":
                case "HDB":
                    return new HDBankParser(_transactionRepository);
                case "VIETIN":
                case "VIETINBANK":
                case "ICB":
                case "CTG":
                    return new VietinBankParser(_transactionRepository);
                case "SHINHAN":
                case "SHINHANBANK":
                case "SHBVN":
                    return new ShinhanBankParser(_transactionRepository);
                default:
                    return null;
            }
        }
    }
}

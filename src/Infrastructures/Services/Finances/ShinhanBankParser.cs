/*
 * Reads a Shinhan Bank statement worksheet from row 2 onward and turns each filled row into a
 * BankTransaction saved through the transaction repository. Parse reads seven text columns and
 * converts them with ParseAmount, ParseShinhanBankDate, CombineDescription and
 * DetermineTransactionType. Each row is then filtered by the import model's date range. It is
 * checked against stored transactions with the same account, code and calendar date, and a match
 * is either overwritten or reported, depending on OverwriteExisting. Row failures are caught and
 * recorded, so one bad row does not stop the loop.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using OfficeOpenXml;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Parser sao kê ngân hàng Shinhan Bank
    /// </summary>
    public class ShinhanBankParser : IBankSpecificParser
    {
        /// <summary>
        /// Used for the duplicate lookup, the insert and the update of every row in a Parse call.
        /// </summary>
        private readonly IRepository<BankTransaction> _transactionRepository;

        public ShinhanBankParser(IRepository<BankTransaction> transactionRepository)
        {
            _transactionRepository = transactionRepository;
        }

        public async Task<BankStatementParseResult> Parse(ExcelWorksheet worksheet, BankStatementImportModel model, int userId = 0, string userName = "System")
        {
            var result = new BankStatementParseResult();
            var transactions = new List<BankTransaction>();
            
            // Bắt đầu đọc dữ liệu từ dòng 2 (dòng 1 là tiêu đề)
            var startRow = 2;
            // Dimension is null for an empty sheet, so endRow becomes 0 and the loop never runs,
            // giving a result with zero totals.
            var endRow = worksheet.Dimension?.End.Row ?? 0;

            for (int row = startRow; row <= endRow; row++)
            {
                // Per-row guard: a FormatException from the date parser or a repository error
                // becomes one ErrorRows entry, and the loop goes on to the next row.
                try
                {
                    // Column order is date, type, debit, credit, balance, code, description, read
                    // as the cells' displayed text.
                    var transactionDateText = worksheet.Cells[row, 1].Text?.Trim();
                    var transactionType = worksheet.Cells[row, 2].Text?.Trim();
                    var debitAmountText = worksheet.Cells[row, 3].Text?.Trim();
                    var creditAmountText = worksheet.Cells[row, 4].Text?.Trim();
                    var balanceText = worksheet.Cells[row, 5].Text?.Trim();
                    var transactionCode = worksheet.Cells[row, 6].Text?.Trim();
                    var description = worksheet.Cells[row, 7].Text?.Trim();

                    // Bỏ qua dòng trống
                    if (string.IsNullOrEmpty(transactionCode) || string.IsNullOrEmpty(transactionDateText))
                        continue;

                    // Blank or unparseable amounts become 0 rather than errors.
                    var debitAmount = ParseAmount(debitAmountText);
                    var creditAmount = ParseAmount(creditAmountText);

                    // The date is parsed here, so an invalid date throws before any filtering.
                    // DisplayOrder is row + 5, so sheet row 2 gives 7. The code is cut to 512
                    // characters, while RawData keeps the untouched trimmed texts joined by '|'.
                    var transaction = new BankTransaction
                    {
                        Id = Guid.NewGuid(),
                        BankAccountId = model.BankAccountId,
                        TransactionCode = StringExtensions.TruncateString(transactionCode, 512),
                        TransactionDate = ParseShinhanBankDate(transactionDateText),
                        CreditAmount = creditAmount,
                        DebitAmount = debitAmount,
                        Balance = ParseAmount(balanceText),
                        Description = CombineDescription(transactionType, description),
                        RawData = $"{transactionDateText}|{transactionType}|{debitAmountText}|{creditAmountText}|{balanceText}|{transactionCode}|{description}",
                        ProcessStatus = TransactionProcessStatus.Imported,
                        ImportRowNumber = row,
                        DisplayOrder = row + 5,
                        TransactionType = DetermineTransactionType(transactionType, description, creditAmount, debitAmount),
                        
                        // Set audit fields
                        CreatedTime = DateTimeOffset.Now,
                        UpdatedTime = DateTimeOffset.Now,
                        CreatedBy = userId,
                        CreatedByUserName = userName,
                        UpdatedBy = userId,
                        UpdatedByUserName = userName
                    };

                    // Kiểm tra khoảng thời gian
                    if (model.FromDate.HasValue && transaction.TransactionDate < model.FromDate.Value)
                        continue;
                    // Out-of-range rows, like the empty rows above, leave through continue, which
                    // also skips the TotalRows increment, so they are not counted at all.
                    if (model.ToDate.HasValue && transaction.TransactionDate > model.ToDate.Value)
                        continue;

                    // Kiểm tra trùng
                    var existingTransaction = await _transactionRepository.Query()
                        .AnyAsync(x => x.BankAccountId == model.BankAccountId && 
                                     x.TransactionCode == transactionCode &&
                                     x.TransactionDate.Date == transaction.TransactionDate.Date);

                    // A duplicate means the same account, code and calendar date. New rows are
                    // inserted, and a match is overwritten only when OverwriteExisting is set;
                    // otherwise it counts as an error row.
                    if (!existingTransaction || model.OverwriteExisting)
                    {
                        // Ghi đè giao dịch đã tồn tại hoặc thêm mới
                        if (existingTransaction && model.OverwriteExisting)
                        {
                            // Only amounts, balance, description, raw data, order, type and update
                            // audit fields are copied onto the first match. Its Id, code, date and
                            // creation audit stay unchanged.
                            var existing = await _transactionRepository.Query()
                                .FirstAsync(x => x.BankAccountId == model.BankAccountId && 
                                               x.TransactionCode == transactionCode &&
                                               x.TransactionDate.Date == transaction.TransactionDate.Date);
                            
                            existing.CreditAmount = transaction.CreditAmount;
                            existing.DebitAmount = transaction.DebitAmount;
                            existing.Balance = transaction.Balance;
                            existing.Description = transaction.Description;
                            existing.RawData = transaction.RawData;
                            existing.DisplayOrder = transaction.DisplayOrder;
                            existing.TransactionType = transaction.TransactionType;
                            existing.UpdatedTime = DateTimeOffset.Now;
                            existing.UpdatedBy = userId;
                            existing.UpdatedByUserName = userName;
                            
                            await _transactionRepository.UpdateAsync(existing);
                        }
                        else
                        {
                            await _transactionRepository.InsertAsync(transaction);
                        }
                        
                        // The freshly built object is added even after an overwrite, so its Id is
                        // the new Guid, not the stored record's Id.
                        transactions.Add(transaction);
                        result.ProcessedRows++;
                    }
                    else
                    {
                        result.ErrorRows++;
                        result.ErrorMessages.Add($"Dòng {row}: Giao dịch đã tồn tại - {transactionCode}");
                    }
                }
                catch (Exception ex)
                {
                    result.ErrorRows++;
                    result.ErrorMessages.Add($"Dòng {row}: {ex.Message}");
                }
                
                result.TotalRows++;
            }

            result.Transactions = transactions;
            // Set to true regardless of ErrorRows; row failures show only in ErrorRows and
            // ErrorMessages.
            result.IsSuccess = true;
            
            return result;
        }

        /// <summary>
        /// Accepts only the exact dd/MM/yyyy shape, so 05/03 is the fifth of March. Null, empty or
        /// differently shaped text throws FormatException, which Parse records as an error row.
        /// </summary>
        private DateTimeOffset ParseShinhanBankDate(string dateText)
        {
            if (string.IsNullOrEmpty(dateText))
                throw new FormatException("Ngày giao dịch không được để trống");

            // Shinhan Bank dùng dd/MM/yyyy
            if (DateTime.TryParseExact(dateText, "dd/MM/yyyy", 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, out var date))
            {
                // The parsed DateTime has no kind, so this constructor applies the server's local
                // UTC offset.
                return new DateTimeOffset(date);
            }

            throw new FormatException($"Định dạng ngày không hợp lệ: {dateText}");
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Number treats the comma as a thousands separator and
        /// the dot as the decimal point, so '1,250,000.50' gives 1250000.50. A lone '-' means no
        /// amount.
        /// </summary>
        private decimal ParseAmount(string amountText)
        {
            if (string.IsNullOrEmpty(amountText) || amountText == "-")
                return 0;

            if (decimal.TryParse(amountText, System.Globalization.NumberStyles.Number, 
                System.Globalization.CultureInfo.InvariantCulture, out var amount))
            {
                return amount;
            }

            // Unparseable text such as '1.000.000' yields 0 instead of an error.
            return 0;
        }

        /// <summary>
        /// Joins the non-empty parts with ' - ': 'CK' and 'abc' give 'CK - abc', a single non-empty
        /// part is returned alone, and two empty parts give an empty string.
        /// </summary>
        private string CombineDescription(string transactionType, string description)
        {
            var parts = new List<string>();
            
            if (!string.IsNullOrEmpty(transactionType))
                parts.Add(transactionType);
                
            if (!string.IsNullOrEmpty(description))
                parts.Add(description);
                
            return string.Join(" - ", parts);
        }

        /// <summary>
        /// Keyword match on the lower-cased type plus description. Credit is tested first, so a row
        /// with both amounts positive follows the credit rules, and a row with neither amount
        /// positive falls through to Other.
        /// </summary>
        private BankTransactionType DetermineTransactionType(string transactionType, string description, decimal creditAmount, decimal debitAmount)
        {
            var combined = $"{transactionType} {description}".ToLower();

            // Nhận dạng loại giao dịch dựa trên từ khóa
            if (creditAmount > 0)
            {
                // The first substring hit wins: a credit with both 'nop tien' and 'atm' becomes
                // Deposit, and 'chuyen khoan' wins over any interest wording.
                if (combined.Contains("chuyen khoan") || combined.Contains("transfer") || combined.Contains("chuyen tien"))
                    return BankTransactionType.TransferIn;
                if (combined.Contains("nop tien") || combined.Contains("deposit"))
                    return BankTransactionType.Deposit;
                if (combined.Contains("lai") || combined.Contains("interest"))
                    return BankTransactionType.Interest;
                if (combined.Contains("atm"))
                    return BankTransactionType.TransferIn;
            }
            else if (debitAmount > 0)
            {
                // Transfer keywords come first here too, so a debit described as 'phi chuyen
                // khoan' is TransferOut, not Fee.
                if (combined.Contains("chuyen khoan") || combined.Contains("transfer") || combined.Contains("chuyen tien"))
                    return BankTransactionType.TransferOut;
                if (combined.Contains("rut tien") || combined.Contains("withdrawal"))
                    return BankTransactionType.Withdrawal;
                if (combined.Contains("phi") || combined.Contains("fee"))
                    return BankTransactionType.Fee;
                if (combined.Contains("thanh toan") || combined.Contains("payment"))
                    return BankTransactionType.Payment;
                if (combined.Contains("atm"))
                    return BankTransactionType.TransferOut;
            }

            // Reached when no keyword matched or when neither amount is positive.
            return BankTransactionType.Other;
        }
    }
}

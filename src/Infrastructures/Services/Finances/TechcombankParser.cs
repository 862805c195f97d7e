/*
 * Imports a Techcombank statement worksheet. From row 2 onward, each row with a transaction code
 * is parsed into a BankTransaction and filtered by the model's date range. It is then checked for
 * a stored match with the same account, code and calendar date, and inserted, overwritten or
 * reported. Amounts pass through ParseAmount, the date through ParseTechcombankDate and the type
 * through DetermineTransactionType, which reads only the description. An exception in a row is
 * caught and recorded as that row's error, so processing continues to the last used row.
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
    /// Parser sao kê ngân hàng Techcombank
    /// </summary>
    public class TechcombankParser : IBankSpecificParser
    {
        /// <summary>
        /// Shared by the duplicate lookup, the insert and the update for every row of a Parse call.
        /// </summary>
        private readonly IRepository<BankTransaction> _transactionRepository;

        public TechcombankParser(IRepository<BankTransaction> transactionRepository)
        {
            _transactionRepository = transactionRepository;
        }

        public async Task<BankStatementParseResult> Parse(ExcelWorksheet worksheet, BankStatementImportModel model, int userId = 0, string userName = "System")
        {
            var result = new BankStatementParseResult();
            var transactions = new List<BankTransaction>();
            
            // Bắt đầu đọc dữ liệu từ dòng 2 (dòng 1 là tiêu đề)
            var startRow = 2;
            // An empty sheet has no Dimension, which gives endRow 0 and no iterations.
            var endRow = worksheet.Dimension?.End.Row ?? 0;

            for (int row = startRow; row <= endRow; row++)
            {
                try
                {
                    // Column order here is date, description, code, debit, credit, balance, read
                    // as the cells' displayed text.
                    var transactionDateText = worksheet.Cells[row, 1].Text?.Trim();
                    var description = worksheet.Cells[row, 2].Text?.Trim();
                    var transactionCode = worksheet.Cells[row, 3].Text?.Trim();
                    var debitAmountText = worksheet.Cells[row, 4].Text?.Trim();
                    var creditAmountText = worksheet.Cells[row, 5].Text?.Trim();
                    var balanceText = worksheet.Cells[row, 6].Text?.Trim();

                    // Bỏ qua dòng trống
                    if (string.IsNullOrEmpty(transactionCode))
                        continue;

                    // Only an empty code skips a row. A row with a code but no date reaches
                    // ParseTechcombankDate and becomes an error row instead.
                    var debitAmount = ParseAmount(debitAmountText);
                    var creditAmount = ParseAmount(creditAmountText);

                    // DisplayOrder is row + 5, so row 2 gives 7. The code is cut to 512 characters
                    // and a null description is stored as an empty string, while RawData keeps the
                    // six trimmed texts joined by '|'.
                    var transaction = new BankTransaction
                    {
                        Id = Guid.NewGuid(),
                        BankAccountId = model.BankAccountId,
                        TransactionCode = StringExtensions.TruncateString(transactionCode, 512),
                        TransactionDate = ParseTechcombankDate(transactionDateText),
                        CreditAmount = creditAmount,
                        DebitAmount = debitAmount,
                        Balance = ParseAmount(balanceText),
                        Description = description ?? "",
                        RawData = $"{transactionDateText}|{description}|{transactionCode}|{debitAmountText}|{creditAmountText}|{balanceText}",
                        ProcessStatus = TransactionProcessStatus.Imported,
                        ImportRowNumber = row,
                        DisplayOrder = row + 5,
                        TransactionType = DetermineTransactionType(description, creditAmount, debitAmount),
                        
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
                    // Out-of-range rows and rows without a code leave through continue, which
                    // skips the TotalRows increment, so they are not counted.
                    if (model.ToDate.HasValue && transaction.TransactionDate > model.ToDate.Value)
                        continue;

                    // Kiểm tra trùng
                    var existingTransaction = await _transactionRepository.Query()
                        .AnyAsync(x => x.BankAccountId == model.BankAccountId && 
                                     x.TransactionCode == transactionCode &&
                                     x.TransactionDate.Date == transaction.TransactionDate.Date);

                    // Without a stored match the row is inserted. With a match it is overwritten
                    // only if OverwriteExisting is set; otherwise it becomes an error row naming
                    // the code.
                    if (!existingTransaction || model.OverwriteExisting)
                    {
                        // Ghi đè giao dịch đã tồn tại hoặc thêm mới
                        if (existingTransaction && model.OverwriteExisting)
                        {
                            // Only amounts, balance, description, raw data, order, type and update
                            // audit fields are copied onto the first stored match. Its Id, code,
                            // date and creation audit stay unchanged.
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
                        
                        // The new object, not the updated stored entity, goes into the result, so
                        // after an overwrite its Id does not match the database record.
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
            // True even when rows failed; failures show only in ErrorRows and ErrorMessages.
            result.IsSuccess = true;
            
            return result;
        }

        /// <summary>
        /// Requires exact dd/MM/yyyy with invariant culture; empty text or any other format throws
        /// FormatException, which Parse catches as a row error. The result carries the server's
        /// local UTC offset because the parsed DateTime has no kind.
        /// </summary>
        private DateTimeOffset ParseTechcombankDate(string dateText)
        {
            if (string.IsNullOrEmpty(dateText))
                throw new FormatException("Ngày giao dịch không được để trống");

            // Techcombank dùng dd/MM/yyyy
            if (DateTime.TryParseExact(dateText, "dd/MM/yyyy", 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, out var date))
            {
                return new DateTimeOffset(date);
            }

            throw new FormatException($"Định dạng ngày không hợp lệ: {dateText}");
        }

        /// <summary>
        /// Commas are removed before parsing, so '1,000,000' becomes 1000000 and a dot stays the
        /// decimal point. Empty or unparseable text, including '-', gives 0 rather than an error.
        /// </summary>
        private decimal ParseAmount(string amountText)
        {
            if (string.IsNullOrEmpty(amountText))
                return 0;

            // Techcombank dùng 1,000,000 (dấu phẩy)
            var cleanText = amountText.Replace(",", "");
            
            if (decimal.TryParse(cleanText, System.Globalization.NumberStyles.Number, 
                System.Globalization.CultureInfo.InvariantCulture, out var amount))
            {
                return amount;
            }

            return 0;
        }

        /// <summary>
        /// Substring keyword match on the lower-cased description. An empty description, or no
        /// positive amount, gives Other, and credit is tested before debit.
        /// </summary>
        private BankTransactionType DetermineTransactionType(string description, decimal creditAmount, decimal debitAmount)
        {
            if (string.IsNullOrEmpty(description))
                return BankTransactionType.Other;

            var desc = description.ToLower();

            // Nhận dạng loại giao dịch dựa trên từ khóa
            if (creditAmount > 0)
            {
                // The first match wins, so a credit mentioning both 'transfer' and 'interest' is
                // TransferIn.
                if (desc.Contains("chuyen khoan") || desc.Contains("transfer"))
                    return BankTransactionType.TransferIn;
                if (desc.Contains("nop tien") || desc.Contains("deposit"))
                    return BankTransactionType.Deposit;
                if (desc.Contains("lai") || desc.Contains("interest"))
                    return BankTransactionType.Interest;
            }
            else if (debitAmount > 0)
            {
                // Transfer is tested before fee, so 'phi chuyen khoan' on a debit is TransferOut.
                if (desc.Contains("chuyen khoan") || desc.Contains("transfer"))
                    return BankTransactionType.TransferOut;
                if (desc.Contains("rut tien") || desc.Contains("withdrawal"))
                    return BankTransactionType.Withdrawal;
                if (desc.Contains("phi") || desc.Contains("fee"))
                    return BankTransactionType.Fee;
                if (desc.Contains("thanh toan") || desc.Contains("payment"))
                    return BankTransactionType.Payment;
            }

            return BankTransactionType.Other;
        }

        /// <summary>
        /// Returns an empty string for null or empty input and otherwise at most the first
        /// maxLength characters; for example, 600 characters with a limit of 512 keeps 512.
        /// </summary>
        private static string TruncateString(string input, int maxLength)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;
                
            if (input.Length > maxLength)
                return input.Substring(0, maxLength);
                
            return input;
        }
    }
}

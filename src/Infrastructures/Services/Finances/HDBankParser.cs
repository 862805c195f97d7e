/*
 * Reads an HD Bank statement worksheet row by row and turns each row that has a date, a
 * description and a transaction code into a BankTransaction, which it writes to the repository
 * straight away. ParseTransactionText splits the description cell into labelled lines, and these
 * parts feed the stored description, the duplicate key and DetermineTransactionType. The date and
 * amount cells go through ParseHDBankDate and ParseAmount. A stored row with the same account,
 * code and day is either updated or reported, depending on OverwriteExisting, and failures are
 * collected per row instead of stopping the import.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using System.Globalization;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Parser chuyên biệt cho ngân hàng HD Bank
    /// Cấu trúc File HD Bank (Excel):
    /// B = Ngày GD, D = Mô tả, E = Số phát sinh nợ, F = Số phát sinh có, G = Số dư
    /// </summary>
    public class HDBankParser : IBankSpecificParser
    {
        /// <summary>
        /// Used both to check for existing rows and to insert or update them, with one awaited call
        /// at a time for each row.
        /// </summary>
        private readonly IRepository<BankTransaction> _transactionRepository;

        public HDBankParser(IRepository<BankTransaction> transactionRepository)
        {
            _transactionRepository = transactionRepository;
        }

        /// <summary>
        /// userId and userName stamp the created and updated audit fields; when the caller passes
        /// nothing, they fall back to 0 and "System".
        /// </summary>
        public async Task<BankStatementParseResult> Parse(
            ExcelWorksheet worksheet,
            BankStatementImportModel model,
            int userId = 0,
            string userName = "System")
        {
            var result = new BankStatementParseResult();
            var transactions = new List<BankTransaction>();

            // HD Bank Excel structure: Row 1 = Headers, Data starts from row 2
            int startRow = 2;
            // An empty sheet has a null Dimension, so endRow is 0 and the loop never runs, which
            // returns a successful result with zero counts.
            int endRow = worksheet.Dimension?.End.Row ?? 0;

            for (int row = startRow; row <= endRow; row++)
            {
                // Any exception within a row, such as a bad date, is caught below so that the
                // remaining rows are still read.
                try
                {
                    // HD Bank Excel columns:
                    // B = Ngày GD, D = Mô tả, E = Số phát sinh nợ, F = Số phát sinh có, G = Số dư

                    // Check if row has data by reading cells directly
                    var date = worksheet.Cells[row, 2].Text?.Trim();
                    // Column C is not mapped to any field; it is kept only inside RawData.
                    var columnC = worksheet.Cells[row, 3].Text?.Trim();
                    var description = worksheet.Cells[row, 4].Text?.Trim();
                    var debitAmount = worksheet.Cells[row, 5].Text?.Trim();
                    var creditAmount = worksheet.Cells[row, 6].Text?.Trim();
                    var balance = worksheet.Cells[row, 7].Text?.Trim();

                    // Skip empty rows
                    if (string.IsNullOrEmpty(date) || string.IsNullOrEmpty(description))
                        continue;

                    // If the description has no "Số giao dịch" or "So giao dich" line, the code is
                    // empty and the row is skipped next.
                    var transactionInfo = ParseTransactionText(description);

                    // Skip rows without transaction code (might be page header/footer)
                    if (string.IsNullOrEmpty(transactionInfo.TransactionCode))
                        continue;

                    // Blank, "-" or unparseable amount cells become 0, so a row whose amount cells
                    // are both empty is still saved with zero amounts.
                    var debitAmt = ParseAmount(debitAmount);
                    var creditAmt = ParseAmount(creditAmount);

                    // TransactionCode is cut to 512 characters for storage, while the duplicate
                    // lookup below compares the full parsed code. ParseHDBankDate throws on a bad
                    // date, which sends the row to the catch block.
                    var transaction = new BankTransaction
                    {
                        Id = Guid.NewGuid(),
                        BankAccountId = model.BankAccountId,
                        TransactionCode = StringExtensions.TruncateString(transactionInfo.TransactionCode, 512),
                        TransactionDate = ParseHDBankDate(date),
                        CreditAmount = creditAmt,
                        DebitAmount = debitAmt,
                        Balance = ParseAmount(balance),
                        Description = BuildDescription(transactionInfo),
                        RawData = $"{date}|{columnC}|{description}|{debitAmount}|{creditAmount}|{balance}",
                        ProcessStatus = TransactionProcessStatus.NotProcessed,
                        ImportRowNumber = row,
                        DisplayOrder = row + 5,
                        TransactionType = DetermineTransactionType(transactionInfo, creditAmt, debitAmt),
                        CreatedTime = DateTimeOffset.Now,
                        UpdatedTime = DateTimeOffset.Now,
                        CreatedBy = userId,
                        CreatedByUserName = userName,
                        UpdatedBy = userId,
                        UpdatedByUserName = userName
                    };

                    // Apply date filter
                    if (model.FromDate.HasValue && transaction.TransactionDate < model.FromDate.Value)
                        continue;

                    // Together with the check above, both bounds are inclusive and are compared
                    // against a date at midnight, because the parsed date has no time. Rows
                    // outside the range are dropped before any database query.
                    if (model.ToDate.HasValue && transaction.TransactionDate > model.ToDate.Value)
                        continue;

                    // Check if exists
                    var exists = await _transactionRepository.Query()
                        .AnyAsync(x => x.BankAccountId == model.BankAccountId &&
                                      x.TransactionCode == transactionInfo.TransactionCode &&
                                      x.TransactionDate.Date == transaction.TransactionDate.Date);

                    // The duplicate key is the account, the full code and the calendar day of
                    // TransactionDate.
                    if (!exists || model.OverwriteExisting)
                    {
                        // A second query loads the stored row; FirstAsync finds it because
                        // AnyAsync has just matched the same predicate.
                        if (exists && model.OverwriteExisting)
                        {
                            // Update existing
                            var existingTx = await _transactionRepository.Query()
                                .FirstAsync(x => x.BankAccountId == model.BankAccountId &&
                                               x.TransactionCode == transactionInfo.TransactionCode &&
                                               x.TransactionDate.Date == transaction.TransactionDate.Date);

                            // Only amounts, balance, description, raw data, display order, type
                            // and the update audit fields are copied. Code, date, import row
                            // number and creation audit keep their stored values.
                            existingTx.CreditAmount = transaction.CreditAmount;
                            existingTx.DebitAmount = transaction.DebitAmount;
                            existingTx.Balance = transaction.Balance;
                            existingTx.Description = transaction.Description;
                            existingTx.RawData = transaction.RawData;
                            existingTx.DisplayOrder = transaction.DisplayOrder;
                            existingTx.TransactionType = transaction.TransactionType;
                            existingTx.UpdatedTime = DateTimeOffset.Now;
                            existingTx.UpdatedBy = userId;
                            existingTx.UpdatedByUserName = userName;

                            await _transactionRepository.UpdateAsync(existingTx);
                        }
                        else
                        {
                            // Insert new
                            await _transactionRepository.InsertAsync(transaction);
                        }

                        // On overwrite, the list receives the newly built object, whose Id is a
                        // fresh Guid rather than the Id of the updated row.
                        transactions.Add(transaction);
                        result.ProcessedRows++;
                    }
                    else
                    {
                        // Without OverwriteExisting, a duplicate counts as an error row and gets a
                        // message, so it is not skipped silently.
                        result.ErrorRows++;
                        result.ErrorMessages.Add($"Dòng {row}: Giao dịch đã tồn tại - {transactionInfo.TransactionCode}");
                    }
                }
                catch (Exception ex)
                {
                    result.ErrorRows++;
                    result.ErrorMessages.Add($"Dòng {row}: {ex.Message}");
                }

                // Only rows that were saved, found as duplicates or failed reach this line. Rows
                // left through continue (empty, no code, or outside the date range) are not
                // counted in TotalRows.
                result.TotalRows++;
            }

            result.Transactions = transactions;
            // IsSuccess is true even when every counted row failed, so callers must read ErrorRows
            // and ErrorMessages to see problems.
            result.IsSuccess = true;

            return result;
        }

        /// <summary>
        /// Parse transaction text to extract transaction code and details
        /// Expected lines: "Loại giao dịch: ...", "Số giao dịch: ...", "Nội dung: ..."
        /// </summary>
        private HDBankTransactionInfo ParseTransactionText(string transactionText)
        {
            // Each label matches case-insensitively in both its unaccented and accented form. The
            // value is the trimmed text after the first colon, and a repeated label keeps its last
            // value; for example, "Số giao dịch: ABC123" gives the code "ABC123".
            var info = new HDBankTransactionInfo();

            // Split by newlines to find key-value pairs
            var lines = transactionText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();

                if (trimmedLine.StartsWith("Loai giao dich:", StringComparison.OrdinalIgnoreCase) ||
                    trimmedLine.StartsWith("Loại giao dịch:", StringComparison.OrdinalIgnoreCase))
                {
                    info.TransactionType = trimmedLine.Substring(trimmedLine.IndexOf(":") + 1).Trim();
                }
                else if (trimmedLine.StartsWith("So giao dich:", StringComparison.OrdinalIgnoreCase) ||
                         trimmedLine.StartsWith("Số giao dịch:", StringComparison.OrdinalIgnoreCase))
                {
                    info.TransactionCode = trimmedLine.Substring(trimmedLine.IndexOf(":") + 1).Trim();
                }
                else if (trimmedLine.StartsWith("Noi dung:", StringComparison.OrdinalIgnoreCase) ||
                         trimmedLine.StartsWith("Nội dung:", StringComparison.OrdinalIgnoreCase))
                {
                    info.Content = trimmedLine.Substring(trimmedLine.IndexOf(":") + 1).Trim();
                }
            }

            return info;
        }

        /// <summary>
        /// Build description from transaction info
        /// </summary>
        private string BuildDescription(HDBankTransactionInfo info)
        {
            // Type and content are joined with " - ", as in "Chuyen khoan - Tra tien hang". A
            // single part stands alone, and with neither part the result is empty.
            var parts = new List<string>();

            if (!string.IsNullOrEmpty(info.TransactionType))
                parts.Add(info.TransactionType);

            if (!string.IsNullOrEmpty(info.Content))
                parts.Add(info.Content);

            return string.Join(" - ", parts);
        }

        /// <summary>
        /// Parse HD Bank date format: dd/MM/yyyy (e.g., 08/07/2025)
        /// </summary>
        private DateTimeOffset ParseHDBankDate(string dateText)
        {
            if (string.IsNullOrEmpty(dateText))
                throw new FormatException("Ngày giao dịch không được để trống");

            // Only the exact dd/MM/yyyy form is accepted, so "8/7/2025" or a value with a time
            // part throws. The parsed date has unspecified kind, so DateTimeOffset gives it the
            // server's local offset.
            if (DateTime.TryParseExact(dateText, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return new DateTimeOffset(date);
            }

            throw new FormatException($"Định dạng ngày không hợp lệ: {dateText}");
        }

        /// <summary>
        /// Parse amount from text
        /// Example: "300000" → 300000 VND
        /// </summary>
        private decimal ParseAmount(string amountText)
        {
            // Invariant culture with NumberStyles.Number reads commas as thousands separators, so
            // "1,500,000" gives 1500000, while "1.500.000" fails and quietly yields 0.
            if (string.IsNullOrEmpty(amountText) || amountText == "-")
                return 0;

            // HD Bank amounts are in format like "300000", "5000000"
            if (decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out var result))
            {
                return result;
            }

            return 0;
        }

        /// <summary>
        /// Determine transaction type based on description and amounts
        /// </summary>
        private BankTransactionType DetermineTransactionType(
            HDBankTransactionInfo info,
            decimal creditAmount,
            decimal debitAmount)
        {
            // Keywords are unaccented lowercase substrings checked in order, and the first match
            // wins. For example, a credit containing both "chuyen khoan" and "lai" becomes
            // TransferIn. Rows with no amount above zero, or whose accented text matches nothing,
            // become Other.
            var lowerDesc = (info.TransactionType + " " + info.Content).ToLower();

            if (creditAmount > 0)
            {
                // Credit transactions (money coming in)
                if (lowerDesc.Contains("credit for c2c") || lowerDesc.Contains("chuyen khoan") || lowerDesc.Contains("transfer"))
                    return BankTransactionType.TransferIn;

                if (lowerDesc.Contains("nop tien") || lowerDesc.Contains("deposit"))
                    return BankTransactionType.Deposit;

                if (lowerDesc.Contains("lai") || lowerDesc.Contains("interest"))
                    return BankTransactionType.Interest;
            }
            else if (debitAmount > 0)
            {
                // Debit transactions (money going out)
                if (lowerDesc.Contains("ttoan the td") || lowerDesc.Contains("atm") || lowerDesc.Contains("pos") || lowerDesc.Contains("ebank"))
                    return BankTransactionType.TransferOut;

                if (lowerDesc.Contains("thanh toan du no") || lowerDesc.Contains("thanh toan the"))
                    return BankTransactionType.Payment;

                if (lowerDesc.Contains("rut tien") || lowerDesc.Contains("withdrawal"))
                    return BankTransactionType.Withdrawal;

                if (lowerDesc.Contains("phi") || lowerDesc.Contains("fee"))
                    return BankTransactionType.Fee;
            }

            return BankTransactionType.Other;
        }

        /// <summary>
        /// Helper class to store parsed transaction information
        /// </summary>
        private class HDBankTransactionInfo
        {
            /// <summary>
            /// Empty-string defaults make missing labels read as empty, which Parse and
            /// BuildDescription test with IsNullOrEmpty.
            /// </summary>
            public string TransactionType { get; set; } = string.Empty;
            public string TransactionCode { get; set; } = string.Empty;
            public string Content { get; set; } = string.Empty;
        }
    }
}

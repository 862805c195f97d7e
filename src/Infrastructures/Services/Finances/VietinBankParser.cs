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
    /// Parser chuyên biệt cho ngân hàng VietinBank
    /// </summary>
    public class VietinBankParser : IBankSpecificParser
    {
        private readonly IRepository<BankTransaction> _transactionRepository;

        public VietinBankParser(IRepository<BankTransaction> transactionRepository)
        {
            _transactionRepository = transactionRepository;
        }

        public async Task<BankStatementParseResult> Parse(
            ExcelWorksheet worksheet,
            BankStatementImportModel model,
            int userId = 0,
            string userName = "System")
        {
            var result = new BankStatementParseResult();
            var transactions = new List<BankTransaction>();

            // VietinBank Excel structure: Row 1 = Headers, Data starts from row 2
            int startRow = 2;
            int endRow = worksheet.Dimension?.End.Row ?? 0;

            for (int row = startRow; row <= endRow; row++)
            {
                try
                {
                    // VietinBank Excel columns:
                    // A = No (số dòng), B = Ngày giao dịch, C = Mô tả (thông tin chuyển khoản),
                    // D = Số tiền ghi nợ, E = Số tiền nạp, F = Số dư, G = Số tham chiếu (mã giao dịch),
                    // H = Số tài khoản đối ứng, I = Tên tài khoản đối ứng, J = Ngày hiệu lực

                    var no = worksheet.Cells[row, 1].Text?.Trim();
                    var transactionDate = worksheet.Cells[row, 2].Text?.Trim();
                    var description = worksheet.Cells[row, 3].Text?.Trim();
                    var debitAmount = worksheet.Cells[row, 4].Text?.Trim();
                    var creditAmount = worksheet.Cells[row, 5].Text?.Trim();
                    var balance = worksheet.Cells[row, 6].Text?.Trim();
                    var transactionCode = worksheet.Cells[row, 7].Text?.Trim();
                    var counterpartyAccount = worksheet.Cells[row, 8].Text?.Trim();
                    var counterpartyName = worksheet.Cells[row, 9].Text?.Trim();
                    var effectiveDate = worksheet.Cells[row, 10].Text?.Trim();

                    // Skip empty rows or summary rows
                    if (string.IsNullOrEmpty(no) && string.IsNullOrEmpty(transactionCode) && string.IsNullOrEmpty(description))
                        continue;

                    // Skip rows without transaction code
                    if (string.IsNullOrEmpty(transactionCode))
                        continue;

                    // Parse amounts
                    var debitAmt = ParseAmount(debitAmount);
                    var creditAmt = ParseAmount(creditAmount);
                    var balanceAmt = ParseAmount(balance);

                    // Use effective date if available, otherwise transaction date
                    var detailedTime = ParseVietinBankDateTime(effectiveDate) ?? ParseVietinBankDateTime(transactionDate);
                    var dateToUse = detailedTime ?? DateTimeOffset.Now;

                    var transaction = new BankTransaction
                    {
                        Id = Guid.NewGuid(),
                        BankAccountId = model.BankAccountId,
                        TransactionCode = StringExtensions.TruncateString(transactionCode, 512),
                        TransactionDate = dateToUse,
                        DetailedTime = detailedTime,
                        CreditAmount = creditAmt,
                        DebitAmount = debitAmt,
                        Balance = balanceAmt,
                        Description = description ?? "",
                        CounterpartyAccount = StringExtensions.TruncateString(counterpartyAccount, 50),
                        CounterpartyName = StringExtensions.TruncateString(counterpartyName, 512),
                        RawData = $"{no}|{transactionDate}|{description}|{debitAmount}|{creditAmount}|{balance}|{transactionCode}|{counterpartyAccount}|{counterpartyName}|{effectiveDate}",
                        ProcessStatus = TransactionProcessStatus.NotProcessed,
                        ImportRowNumber = row,
                        DisplayOrder = row + 5,
                        TransactionType = DetermineTransactionType(description, creditAmt, debitAmt),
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

                    // A row is kept when its date equals ToDate exactly, including the time of
                    // day.
                    if (model.ToDate.HasValue && transaction.TransactionDate > model.ToDate.Value)
                        continue;

                    // Check if exists
                    var exists = await _transactionRepository.Query()
                        .AnyAsync(x => x.BankAccountId == model.BankAccountId &&
                                      x.TransactionCode == transactionCode &&
                                      x.TransactionDate.Date == transaction.TransactionDate.Date);

                    // Same account, code and day rule as the HD Bank parser; the code is compared
                    // before truncation to 512.
                    if (!exists || model.OverwriteExisting)
                    {
                        if (exists && model.OverwriteExisting)
                        {
                            // Update existing
                            var existingTx = await _transactionRepository.Query()
                                .FirstAsync(x => x.BankAccountId == model.BankAccountId &&
                                               x.TransactionCode == transactionCode &&
                                               x.TransactionDate.Date == transaction.TransactionDate.Date);

                            existingTx.CreditAmount = transaction.CreditAmount;
                            existingTx.DebitAmount = transaction.DebitAmount;
                            existingTx.Balance = transaction.Balance;
                            existingTx.Description = transaction.Description;
                            existingTx.DetailedTime = transaction.DetailedTime;
                            existingTx.CounterpartyAccount = transaction.CounterpartyAccount;
                            existingTx.CounterpartyName = transaction.CounterpartyName;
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
            result.IsSuccess = true;

            return result;
        }

        /// <summary>
        /// Parse VietinBank datetime format: dd-MM-yyyy HH:mm:ss (e.g., "-23-08-2025 11:52:32" or "23-08-2025 10:16:22")
        /// </summary>
        private DateTimeOffset? ParseVietinBankDateTime(string dateTimeText)
        {
            if (string.IsNullOrEmpty(dateTimeText))
                return null;

            var patterns = new[]
            {
                "dd-MM-yyyy HH:mm:ss",
                "dd/MM/yyyy HH:mm:ss",
                "dd-MM-yyyy HH:mm",
                "dd/MM/yyyy HH:mm",
                "dd-MM-yyyy",
                "dd/MM/yyyy"
            };

            foreach (var pattern in patterns)
            {
                if (DateTime.TryParseExact(dateTimeText, pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                {
                    return new DateTimeOffset(date);
                }
            }

            // Try to parse without exact pattern
            if (DateTime.TryParse(dateTimeText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
            {
                return new DateTimeOffset(parsedDate);
            }

            return null;
        }

        /// <summary>
        /// Parse amount from text (handles Vietnamese number formatting)
        /// Example: "500.000" → 500000 VND
        /// </summary>
        private decimal ParseAmount(string amountText)
        {
            if (string.IsNullOrEmpty(amountText) || amountText == "-")
                return 0;

            // Remove dots (thousands separator in Vietnam) and replace comma with dot for decimal separator
            var cleanedText = amountText
                .Replace(".", "")  // Remove thousands separator
                .Replace(",", ".")  // Replace comma decimal separator with dot
                .Trim();

            // NumberStyles.Any also accepts currency symbols, parentheses and exponents.
            if (decimal.TryParse(cleanedText, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                return result;
            }

            return 0;
        }

        /// <summary>
        /// Determine transaction type based on description and amounts for VietinBank
        /// VietinBank format: "... thanh toán cho VNPAY-QR. Mã GD ..."
        /// </summary>
        private BankTransactionType DetermineTransactionType(string description, decimal creditAmount, decimal debitAmount)
        {
            if (string.IsNullOrEmpty(description))
                return BankTransactionType.Other;

            var lowerDesc = description.ToLower();

            if (creditAmount > 0)
            {
                // Credit transactions (money coming in)
                if (lowerDesc.Contains("chuyen khoan") || lowerDesc.Contains("transfer") || lowerDesc.Contains("chuyen tien"))
                    return BankTransactionType.TransferIn;

                if (lowerDesc.Contains("nop tien") || lowerDesc.Contains("deposit"))
                    return BankTransactionType.Deposit;

                if (lowerDesc.Contains("lai") || lowerDesc.Contains("interest"))
                    return BankTransactionType.Interest;
            }
            else if (debitAmount > 0)
            {
                // Debit transactions (money going out)
                if (lowerDesc.Contains("chuyen khoan") || lowerDesc.Contains("transfer") || lowerDesc.Contains("chuyen tien"))
                    return BankTransactionType.TransferOut;

                if (lowerDesc.Contains("rut tien") || lowerDesc.Contains("withdrawal"))
                    return BankTransactionType.Withdrawal;

                if (lowerDesc.Contains("phi") || lowerDesc.Contains("fee"))
                    return BankTransactionType.Fee;

                if (lowerDesc.Contains("thanh toan") || lowerDesc.Contains("payment"))
                    return BankTransactionType.Payment;
            }

            return BankTransactionType.Other;
        }
    }
}

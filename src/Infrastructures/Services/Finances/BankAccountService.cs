/*
 * Manages the company's bank accounts, their imported statement lines and balances, all through
 * repositories. Search, GetById and GetActiveAccounts read accounts with the bank and manager
 * loaded; the list methods add per-account transaction counts with one grouped query.
 * ImportBankStatement records an import and hands parsing and storage of lines to
 * IBankStatementParser. It then derives row statistics from the parser's counts and a before/after
 * count of stored transactions, and may move the account's latest date and balance forward.
 * GetDepositBankAccountForDriver picks a COD-collecting account for a driver payment and can build
 * a QR image address from configuration.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Tài khoản ngân hàng của công ty: danh mục, sao kê nhập từ Excel và số dư.
    /// </summary>
    public class BankAccountService : IBankAccountService
    {
        private readonly IRepository<BankAccount> _bankAccountRepository;
        private readonly IRepository<Bank> _bankRepository;
        private readonly IRepository<BankTransaction> _transactionRepository;
        private readonly IRepository<BankStatementImport> _importRepository;
        /// <summary>
        /// Parses a statement and stores its transactions itself; this class only measures what
        /// changed around the call.
        /// </summary>
        private readonly IBankStatementParser _statementParser;
        /// <summary>
        /// Read only for the DriverPaymentBank section.
        /// </summary>
        private readonly IConfiguration _configuration;

        public BankAccountService(
            IRepository<BankAccount> bankAccountRepository,
            IRepository<Bank> bankRepository,
            IRepository<BankTransaction> transactionRepository,
            IRepository<BankStatementImport> importRepository,
            IBankStatementParser statementParser,
            IConfiguration configuration)
        {
            _bankAccountRepository = bankAccountRepository;
            _bankRepository = bankRepository;
            _transactionRepository = transactionRepository;
            _importRepository = importRepository;
            _statementParser = statementParser;
            _configuration = configuration;
        }

        /// <summary>
        /// Filters come from a JObject predicate; a predicate of any other type is ignored.
        /// </summary>
        public async Task<SmartTableResult<BankAccountItem>> Search(SmartTableParam param)
        {
            IQueryable<BankAccount> query = _bankAccountRepository.Query()
                .Include(x => x.Bank)
                .Include(x => x.ManagerUser);

            JObject? filter = param?.Search?.PredicateObject as JObject;
            if (filter != null)
            {
                var keyword = filter.Value<string>("Keyword")?.Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Account name, bank brand and bank code are lowercased, so they match
                    // regardless of case. The account number is compared as stored, against the
                    // trimmed, lowercased keyword.
                    query = query.Where(x =>
                        x.AccountNumber.Contains(keyword) ||
                        x.AccountName.ToLower().Contains(keyword) ||
                        x.Bank.BrandName.ToLower().Contains(keyword) ||
                        x.Bank.BankCode.ToLower().Contains(keyword));
                }
                var bankId = filter.Value<int?>("BankId");
                // A null or zero id adds no filter, and the pattern also keeps negative ids out.
                if (bankId is > 0)
                {
                    query = query.Where(x => x.BankId == bankId.Value);
                }
                var managerUserId = filter.Value<int?>("ManagerUserId");
                if (managerUserId is > 0)
                {
                    query = query.Where(x => x.ManagerUserId == managerUserId.Value);
                }
                // CanCollectCod filters only when given, so false selects the accounts that cannot
                // collect.
                var canCollectCod = filter.Value<bool?>("CanCollectCod");
                if (canCollectCod.HasValue)
                {
                    query = query.Where(x => x.CanCollectCod == canCollectCod.Value);
                }
            }

            if (param?.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            {
                // This ordering is added only when the client sent no sort predicate.
                query = query.OrderBy(x => x.Bank.DisplayOrder).ThenBy(x => x.AccountName);
            }

            // ToItem leaves TransactionCount unset; FillTransactionCounts fills it for the page
            // just returned.
            var result = await query.ToSmartTableResultAsync(param!, ToItem);
            await FillTransactionCounts(result.Items);
            return result;
        }

        public async Task<BankAccountDetailModel?> GetById(int id)
        {
            var account = await _bankAccountRepository.Query()
                .Include(x => x.Bank)
                .Include(x => x.ManagerUser)
                .FirstOrDefaultAsync(x => x.Id == id);
            // A missing id throws ArgumentException rather than returning a result object as the
            // other methods do.
            if (account == null)
            {
                throw new ArgumentException("Không tìm thấy tài khoản ngân hàng");
            }

            // Thu/chi của tháng hiện tại theo giờ hệ thống.
            var now = DateTimeHelper.CurrentTime();
            // Month bounds use the current time's own offset. For any moment in a month, the range
            // runs from the 1st at 00:00 up to, but not including, the 1st of the next month.
            var monthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
            var monthEnd = monthStart.AddMonths(1);
            // This query is kept unexecuted and reused: one count over all the account's
            // transactions and two sums over the month's subset, each a separate round trip.
            var transactions = _transactionRepository.Query().Where(x => x.BankAccountId == id);
            var monthly = transactions.Where(x => x.TransactionDate >= monthStart && x.TransactionDate < monthEnd);

            return new BankAccountDetailModel
            {
                Id = account.Id,
                BankId = account.BankId,
                AccountName = account.AccountName,
                AccountNumber = account.AccountNumber,
                ManagerUserId = account.ManagerUserId,
                CanCollectCod = account.CanCollectCod,
                CreatedTime = account.CreatedTime,
                CreatedBy = account.CreatedBy,
                CreatedByUserName = account.CreatedByUserName,
                UpdatedTime = account.UpdatedTime,
                UpdatedBy = account.UpdatedBy,
                UpdatedByUserName = account.UpdatedByUserName,
                BankName = account.Bank?.BrandName ?? string.Empty,
                BankCode = account.Bank?.BankCode ?? string.Empty,
                ManagerUserName = account.ManagerUser?.UserName ?? string.Empty,
                ManagerFullName = account.ManagerUser?.FullName ?? string.Empty,
                LastBalanceUpdate = account.LastBalanceUpdate,
                LastTransactionDate = account.LastTransactionDate,
                CurrentBalance = account.CurrentBalance,
                TransactionCount = await transactions.CountAsync(),
                MonthlyIncome = await monthly.SumAsync(x => x.CreditAmount),
                MonthlyOutcome = await monthly.SumAsync(x => x.DebitAmount)
            };
        }

        /// <summary>
        /// Checks run in order and return on the first failure: both text fields present, the bank
        /// exists, and the number is unique within that bank. Only the final write sits inside the
        /// try, so an exception there becomes Result.EXCEPTION with its message.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdate(BankAccountModel model)
        {
            var result = new BaseResult();
            if (string.IsNullOrWhiteSpace(model.AccountNumber) || string.IsNullOrWhiteSpace(model.AccountName))
            {
                result.Result = Result.Fail;
                result.Message = "Vui lòng nhập số tài khoản và tên tài khoản";
                return result;
            }
            if (!await _bankRepository.Query().AnyAsync(x => x.Id == model.BankId))
            {
                result.Result = Result.Fail;
                result.Message = "Ngân hàng không tồn tại";
                return result;
            }

            // The trimmed number is used both for the duplicate check and for storage, so " 123 "
            // and "123" count as the same number.
            var accountNumber = model.AccountNumber.Trim();
            // Một số tài khoản chỉ được khai một lần cho mỗi ngân hàng.
            var duplicate = await _bankAccountRepository.Query()
                .AnyAsync(x => x.Id != model.Id && x.BankId == model.BankId && x.AccountNumber == accountNumber);
            // The account being edited is excluded by its own Id; for a new account (Id 0), every
            // account of the bank is compared.
            if (duplicate)
            {
                result.Result = Result.Fail;
                result.Message = "Số tài khoản này đã tồn tại trong ngân hàng đã chọn";
                return result;
            }

            try
            {
                // A positive Id means update. Zero or less creates a new account, and the given Id
                // is ignored.
                if (model.Id > 0)
                {
                    var account = await _bankAccountRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
                    if (account == null)
                    {
                        result.Result = Result.NoDataFound;
                        result.Message = "Không tìm thấy tài khoản ngân hàng";
                        return result;
                    }
                    account.BankId = model.BankId;
                    account.AccountName = model.AccountName.Trim();
                    account.AccountNumber = accountNumber;
                    account.ManagerUserId = model.ManagerUserId;
                    account.CanCollectCod = model.CanCollectCod;
                    // model.UpdatedBy carries the acting user for both create and update.
                    account.UpdatedBy = model.UpdatedBy;
                    account.UpdatedByUserName = model.UpdatedByUserName;
                    account.UpdatedTime = DateTimeHelper.CurrentTime();
                    await _bankAccountRepository.UpdateAsync(account);
                    result.Message = "Cập nhật tài khoản ngân hàng thành công";
                }
                else
                {
                    // A new account starts with balance 0, and its created and updated stamps come
                    // from one clock reading.
                    var now = DateTimeHelper.CurrentTime();
                    var account = new BankAccount
                    {
                        BankId = model.BankId,
                        AccountName = model.AccountName.Trim(),
                        AccountNumber = accountNumber,
                        ManagerUserId = model.ManagerUserId,
                        CanCollectCod = model.CanCollectCod,
                        CurrentBalance = 0,
                        CreatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        CreatedTime = now,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName,
                        UpdatedTime = now
                    };
                    await _bankAccountRepository.InsertAsync(account);
                    result.Message = "Thêm tài khoản ngân hàng thành công";
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.EXCEPTION;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// A soft delete: the row is flagged IsDeleted and its UpdatedTime set, and the row is not
        /// removed.
        /// </summary>
        public async Task<BaseResult> Delete(int id)
        {
            var result = new BaseResult();
            var account = await _bankAccountRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (account == null)
            {
                result.Result = Result.NoDataFound;
                result.Message = "Không tìm thấy tài khoản ngân hàng";
                return result;
            }
            account.IsDeleted = true;
            account.UpdatedTime = DateTimeHelper.CurrentTime();
            await _bankAccountRepository.UpdateAsync(account);
            result.Message = "Xóa tài khoản ngân hàng thành công";
            return result;
        }

        /// <summary>
        /// Uses the same JObject filter convention as Search; all given filters combine with AND.
        /// </summary>
        public async Task<SmartTableResult<BankTransactionItem>> SearchTransactions(SmartTableParam param)
        {
            IQueryable<BankTransaction> query = _transactionRepository.Query()
                .Include(x => x.BankAccount);

            JObject? filter = param?.Search?.PredicateObject as JObject;
            if (filter != null)
            {
                var bankAccountId = filter.Value<int?>("BankAccountId");
                if (bankAccountId is > 0)
                {
                    query = query.Where(x => x.BankAccountId == bankAccountId.Value);
                }
                // Code, description, counterparty name and reference are lowercased, so they match
                // regardless of case. The counterparty account is compared as stored against the
                // lowercased keyword.
                var keyword = filter.Value<string>("Keyword")?.Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    query = query.Where(x =>
                        x.TransactionCode.ToLower().Contains(keyword) ||
                        x.Description.ToLower().Contains(keyword) ||
                        (x.CounterpartyName != null && x.CounterpartyName.ToLower().Contains(keyword)) ||
                        (x.CounterpartyAccount != null && x.CounterpartyAccount.Contains(keyword)) ||
                        (x.ReferenceNumber != null && x.ReferenceNumber.ToLower().Contains(keyword)));
                }
                var fromDate = filter.Value<DateTime?>("FromDate");
                if (fromDate.HasValue)
                {
                    // FromDate keeps only the date part and is inclusive from 00:00. The offset
                    // follows the DateTime's kind, as DateTimeOffset's constructor sets it.
                    var from = new DateTimeOffset(fromDate.Value.Date);
                    query = query.Where(x => x.TransactionDate >= from);
                }
                var toDate = filter.Value<DateTime?>("ToDate");
                if (toDate.HasValue)
                {
                    // ToDate becomes an exclusive bound at the start of the next day, so the whole
                    // ToDate day is included: ToDate D keeps everything before D+1 00:00.
                    var to = new DateTimeOffset(toDate.Value.Date.AddDays(1));
                    query = query.Where(x => x.TransactionDate < to);
                }
                // Direction: "credit" keeps money in, "debit" money out.
                var direction = filter.Value<string>("Direction")?.Trim().ToLower();
                // Any other value, or none, keeps both directions.
                if (direction == "credit")
                {
                    query = query.Where(x => x.CreditAmount > 0);
                }
                else if (direction == "debit")
                {
                    query = query.Where(x => x.DebitAmount > 0);
                }
                var processStatus = filter.Value<int?>("ProcessStatus");
                if (processStatus.HasValue)
                {
                    // The number is cast to the enum without a range check; a value no stored row
                    // has simply matches nothing.
                    var status = (TransactionProcessStatus)processStatus.Value;
                    query = query.Where(x => x.ProcessStatus == status);
                }
            }

            if (param?.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            {
                // Default order: newest date first, then later time within the day, then ascending
                // DisplayOrder for lines at the same time.
                query = query.OrderByDescending(x => x.TransactionDate).ThenByDescending(x => x.DetailedTime).ThenBy(x => x.DisplayOrder);
            }

            // Amounts and the balance are returned as N0 strings (grouped, no decimals) in the
            // current culture, and statuses as enum names. A null TransactionType becomes an empty
            // string.
            return await query.ToSmartTableResultAsync(param!, x => new BankTransactionItem
            {
                Id = x.Id,
                CreatedTime = x.CreatedTime,
                CreatedBy = x.CreatedBy,
                CreatedByUserName = x.CreatedByUserName,
                UpdatedTime = x.UpdatedTime,
                UpdatedBy = x.UpdatedBy,
                UpdatedByUserName = x.UpdatedByUserName,
                BankAccountId = x.BankAccountId,
                BankAccountName = x.BankAccount?.AccountName ?? string.Empty,
                BankAccountNumber = x.BankAccount?.AccountNumber ?? string.Empty,
                TransactionCode = x.TransactionCode,
                TransactionDate = x.TransactionDate,
                DetailedTime = x.DetailedTime,
                CreditAmount = x.CreditAmount.ToString("N0"),
                DebitAmount = x.DebitAmount.ToString("N0"),
                Balance = x.Balance.ToString("N0"),
                Description = x.Description,
                ProcessStatus = x.ProcessStatus.ToString(),
                TransactionType = x.TransactionType?.ToString() ?? string.Empty,
                ReferenceNumber = x.ReferenceNumber,
                CounterpartyName = x.CounterpartyName,
                CounterpartyAccount = x.CounterpartyAccount,
                CounterpartyBank = x.CounterpartyBank,
                ImportId = x.ImportId,
                ImportRowNumber = x.ImportRowNumber,
                ProcessNote = x.ProcessNote
            });
        }

        /// <summary>
        /// Ghi một lần nhập sao kê, cho parser của ngân hàng đọc file (parser tự ghi giao dịch, bỏ qua dòng
        /// trùng trừ khi chọn ghi đè), rồi cập nhật kết quả nhập và, nếu được chọn, số dư theo giao dịch mới nhất.
        /// </summary>
        public async Task<BankStatementImportResult> ImportBankStatement(BankStatementImportModel model, int userId, string userName)
        {
            // Validation failures return before any import record exists; after that point, every
            // path updates the import row.
            var result = new BankStatementImportResult();
            var account = await _bankAccountRepository.Query()
                .Include(x => x.Bank)
                .FirstOrDefaultAsync(x => x.Id == model.BankAccountId);
            if (account == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy tài khoản ngân hàng";
                return result;
            }
            if (model.ExcelFile == null || model.ExcelFile.Length == 0)
            {
                result.Result = Result.Fail;
                result.Message = "Vui lòng chọn file sao kê";
                return result;
            }

            var now = DateTimeHelper.CurrentTime();
            // The import is stored as Processing before parsing, so even a parser exception leaves
            // a record, which the catch then marks Failed.
            var import = new BankStatementImport
            {
                BankAccountId = account.Id,
                OriginalFileName = model.ExcelFile.FileName,
                FileSize = model.ExcelFile.Length,
                ImportStatus = ImportStatus.Processing,
                DataFromDate = model.FromDate,
                DataToDate = model.ToDate,
                OverwriteExisting = model.OverwriteExisting,
                ProcessStartTime = now,
                ImportedByUserName = userName,
                CreatedBy = userId,
                CreatedByUserName = userName,
                CreatedTime = now,
                UpdatedBy = userId,
                UpdatedByUserName = userName,
                UpdatedTime = now
            };
            await _importRepository.InsertAsync(import);
            result.ImportId = import.Id;

            // Stored transactions for the account are counted before and after parsing; the
            // difference is what the parser actually added.
            var countBefore = await _transactionRepository.Query().CountAsync(x => x.BankAccountId == account.Id);
            BankStatementParseResult parsed;
            try
            {
                parsed = await _statementParser.ParseBankStatement(model, account.Bank?.BankCode ?? string.Empty, userId, userName);
            }
            catch (Exception ex)
            {
                import.ImportStatus = ImportStatus.Failed;
                import.ErrorMessage = ex.Message;
                import.ProcessEndTime = DateTimeHelper.CurrentTime();
                await _importRepository.UpdateAsync(import);
                result.Result = Result.EXCEPTION;
                result.Message = ex.Message;
                result.ErrorMessages.Add(ex.Message);
                return result;
            }
            // If the parser replaces stored lines rather than adding them, those lines do not
            // raise the count, so inserted can be lower than ProcessedRows.
            var inserted = await _transactionRepository.Query().CountAsync(x => x.BankAccountId == account.Id) - countBefore;

            // Rows neither processed nor in error were passed over: duplicates already stored (when
            // not overwriting) or, when a date range is given, rows outside it.
            var passedOver = Math.Max(0, parsed.TotalRows - parsed.ProcessedRows - parsed.ErrorRows);
            // Example for passedOver: 100 total, 80 processed and 5 errors give 15, and the
            // Math.Max clamp keeps it from going below 0.
            var dateFiltered = model.FromDate.HasValue || model.ToDate.HasValue;
            result.TotalRows = parsed.TotalRows;
            result.ProcessedRows = parsed.ProcessedRows;
            result.ErrorRows = parsed.ErrorRows;
            // DuplicateRows depends on the mode. With overwrite, it counts processed lines that
            // added no new row: 80 processed with 50 inserted gives 30. Without overwrite and
            // without a date range, it counts all passed-over lines. With a date range, duplicates
            // cannot be told apart from out-of-range lines, so it is 0.
            result.DuplicateRows = model.OverwriteExisting
                ? Math.Max(0, parsed.ProcessedRows - inserted)
                : dateFiltered ? 0 : passedOver;
            // SkippedRows takes passedOver whenever DuplicateRows has not already counted it, so
            // each passed-over line is counted once.
            result.SkippedRows = model.OverwriteExisting || dateFiltered ? passedOver : 0;
            result.ErrorMessages = parsed.ErrorMessages;

            import.TotalRows = result.TotalRows;
            import.ProcessedRows = result.ProcessedRows;
            import.ErrorRows = result.ErrorRows;
            import.DuplicateRows = result.DuplicateRows;
            import.SkippedRows = result.SkippedRows;
            import.ImportStatus = parsed.ProcessedRows == 0 && parsed.ErrorMessages.Any()
                ? ImportStatus.Failed
                : parsed.ErrorRows > 0 ? ImportStatus.PartiallyCompleted : ImportStatus.Completed;
            import.ErrorMessage = parsed.ErrorMessages.Any() ? string.Join("; ", parsed.ErrorMessages.Take(20)) : null;
            import.ProcessEndTime = DateTimeHelper.CurrentTime();
            import.UpdatedTime = import.ProcessEndTime;
            // Status rule: Failed when nothing was processed and the parser reported messages,
            // PartiallyCompleted when any line failed, otherwise Completed. The stored
            // ErrorMessage keeps at most the first 20 messages joined with "; ", while the
            // returned result carries all of them.
            await _importRepository.UpdateAsync(import);

            if (parsed.Transactions.Any())
            {
                // The newest parsed line is chosen by date, then time of day, then the highest
                // DisplayOrder; its Balance is taken as the closing balance.
                var latest = parsed.Transactions
                    .OrderByDescending(x => x.TransactionDate)
                    .ThenByDescending(x => x.DetailedTime)
                    .ThenByDescending(x => x.DisplayOrder)
                    .First();
                // The account's latest date only moves forward. A statement no newer than the
                // known date changes neither the date nor the balance, even with
                // UpdateAccountBalance set.
                if (account.LastTransactionDate == null || latest.TransactionDate > account.LastTransactionDate)
                {
                    account.LastTransactionDate = latest.TransactionDate;
                    if (model.UpdateAccountBalance)
                    {
                        account.CurrentBalance = latest.Balance;
                        account.LastBalanceUpdate = DateTimeHelper.CurrentTime();
                    }
                    account.UpdatedBy = userId;
                    account.UpdatedByUserName = userName;
                    account.UpdatedTime = DateTimeHelper.CurrentTime();
                    await _bankAccountRepository.UpdateAsync(account);
                }
            }

            // The caller sees Fail only for a Failed import; a partially completed import reports
            // success with the processed/total count.
            if (import.ImportStatus == ImportStatus.Failed)
            {
                result.Result = Result.Fail;
                result.Message = import.ErrorMessage ?? "Không đọc được file sao kê";
            }
            else
            {
                result.Message = $"Đã nhập {result.ProcessedRows}/{result.TotalRows} dòng sao kê";
            }
            return result;
        }

        /// <summary>
        /// Returns every account the repository query yields, in the same order as Search's
        /// default, with transaction counts filled in.
        /// </summary>
        public async Task<List<BankAccountItem>> GetActiveAccounts()
        {
            var accounts = await _bankAccountRepository.Query()
                .Include(x => x.Bank)
                .Include(x => x.ManagerUser)
                .OrderBy(x => x.Bank.DisplayOrder)
                .ThenBy(x => x.AccountName)
                .ToListAsync();
            var items = accounts.Select(ToItem).ToList();
            await FillTransactionCounts(items);
            return items;
        }

        /// <summary>
        /// Filters by account, by status, and by a keyword matched against the file name and the
        /// importing user.
        /// </summary>
        public async Task<SmartTableResult<BankStatementImportItem>> SearchImportHistory(SmartTableParam param)
        {
            IQueryable<BankStatementImport> query = _importRepository.Query()
                .Include(x => x.BankAccount);

            JObject? filter = param?.Search?.PredicateObject as JObject;
            if (filter != null)
            {
                var bankAccountId = filter.Value<int?>("BankAccountId");
                if (bankAccountId is > 0)
                {
                    query = query.Where(x => x.BankAccountId == bankAccountId.Value);
                }
                var status = filter.Value<int?>("ImportStatus");
                if (status.HasValue)
                {
                    var importStatus = (ImportStatus)status.Value;
                    query = query.Where(x => x.ImportStatus == importStatus);
                }
                var keyword = filter.Value<string>("Keyword")?.Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    query = query.Where(x => x.OriginalFileName.ToLower().Contains(keyword)
                                             || (x.ImportedByUserName != null && x.ImportedByUserName.ToLower().Contains(keyword)));
                }
            }

            if (param?.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            {
                query = query.OrderByDescending(x => x.CreatedTime);
            }

            // ProcessDuration is the elapsed seconds with at most one decimal, and empty until
            // both times are set. SuccessRate is processed over total as a percentage, e.g. 80 of
            // 100 gives 80.00, and it is 0 when the total is 0.
            return await query.ToSmartTableResultAsync(param!, x => new BankStatementImportItem
            {
                Id = x.Id,
                CreatedTime = x.CreatedTime,
                CreatedBy = x.CreatedBy,
                CreatedByUserName = x.CreatedByUserName,
                UpdatedTime = x.UpdatedTime,
                UpdatedBy = x.UpdatedBy,
                UpdatedByUserName = x.UpdatedByUserName,
                BankAccountId = x.BankAccountId,
                BankAccountName = x.BankAccount?.AccountName ?? string.Empty,
                BankAccountNumber = x.BankAccount?.AccountNumber ?? string.Empty,
                OriginalFileName = x.OriginalFileName,
                FileSize = FormatFileSize(x.FileSize),
                TotalRows = x.TotalRows,
                ProcessedRows = x.ProcessedRows,
                ErrorRows = x.ErrorRows,
                SkippedRows = x.SkippedRows,
                DuplicateRows = x.DuplicateRows,
                ImportStatus = x.ImportStatus.ToString(),
                ErrorMessage = x.ErrorMessage,
                DataFromDate = x.DataFromDate,
                DataToDate = x.DataToDate,
                OverwriteExisting = x.OverwriteExisting,
                ProcessStartTime = x.ProcessStartTime,
                ProcessEndTime = x.ProcessEndTime,
                ProcessDuration = x.ProcessStartTime.HasValue && x.ProcessEndTime.HasValue
                    ? $"{(x.ProcessEndTime.Value - x.ProcessStartTime.Value).TotalSeconds:0.#} giây"
                    : string.Empty,
                ImportedByUserName = x.ImportedByUserName,
                SuccessRate = x.TotalRows > 0 ? Math.Round(x.ProcessedRows * 100m / x.TotalRows, 2) : 0
            });
        }

        /// <summary>
        /// With updatedBy 0, the user stamps keep their previous values; only the balance and the
        /// times change.
        /// </summary>
        public Task<BaseResult> UpdateBalance(int accountId, decimal newBalance)
            => UpdateBalance(accountId, newBalance, 0, string.Empty);

        public async Task<BaseResult> UpdateBalance(int accountId, decimal newBalance, int updatedBy, string updatedByUserName)
        {
            var result = new BaseResult();
            var account = await _bankAccountRepository.Query().FirstOrDefaultAsync(x => x.Id == accountId);
            if (account == null)
            {
                result.Result = Result.NoDataFound;
                result.Message = "Không tìm thấy tài khoản ngân hàng";
                return result;
            }
            var now = DateTimeHelper.CurrentTime();
            account.CurrentBalance = newBalance;
            account.LastBalanceUpdate = now;
            account.UpdatedTime = now;
            // Only a positive user id overwrites UpdatedBy and UpdatedByUserName.
            if (updatedBy > 0)
            {
                account.UpdatedBy = updatedBy;
                account.UpdatedByUserName = updatedByUserName;
            }
            await _bankAccountRepository.UpdateAsync(account);
            result.Message = "Cập nhật số dư thành công";
            return result;
        }

        /// <summary>
        /// Chọn tài khoản nhận tiền nộp của tài xế, chỉ trong các tài khoản được thu COD: trước hết tài khoản
        /// cấu hình ở DriverPaymentBank:AccountNumber, rồi tài khoản có số tài khoản xuất hiện nguyên vẹn trong
        /// nội dung chuyển khoản, cuối cùng tài khoản thu COD đầu tiên (tài khoản HO). Ảnh QR dựng từ dịch vụ
        /// có địa chỉ ở DriverPaymentBank:QrImageBaseUrl; không khai thì không có QR.
        /// </summary>
        public async Task<DepositBankAccountResult?> GetDepositBankAccountForDriver(decimal? amount = null, string? addInfo = null)
        {
            // Ordered by Id, so the fallback accounts[0] is the COD account with the lowest Id.
            var accounts = await _bankAccountRepository.Query()
                .Include(x => x.Bank)
                .Where(x => x.CanCollectCod)
                .OrderBy(x => x.Id)
                .ToListAsync();
            // With no COD-collecting account, the caller gets null instead of a result.
            if (accounts.Count == 0)
            {
                return null;
            }

            var section = _configuration.GetSection("DriverPaymentBank");
            var configured = section["AccountNumber"]?.Trim();
            // The trimmed setting must equal an account number exactly; a configured number that
            // is not a COD account is ignored.
            BankAccount? chosen = string.IsNullOrEmpty(configured)
                ? null
                : accounts.FirstOrDefault(x => x.AccountNumber == configured);

            if (chosen == null && !string.IsNullOrWhiteSpace(addInfo))
            {
                // addInfo is split on spaces and common punctuation, and an account matches only
                // when its whole number equals one token. Example: "NOP-0123 ABC" gives the tokens
                // NOP, 0123 and ABC, so account 0123 matches and 012 does not.
                var tokens = addInfo.Split(new[] { ' ', '-', '_', '.', ',', ';', ':', '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                chosen = accounts.FirstOrDefault(x => tokens.Contains(x.AccountNumber));
            }

            chosen ??= accounts[0];

            var result = new DepositBankAccountResult
            {
                BankAccountId = chosen.Id,
                BankCode = chosen.Bank?.BankCode ?? string.Empty,
                BankName = chosen.Bank?.BrandName ?? string.Empty,
                AccountNumber = chosen.AccountNumber,
                AccountName = chosen.AccountName,
                Amount = amount,
                AddInfo = addInfo
            };

            var qrBaseUrl = section["QrImageBaseUrl"];
            // Without a configured base or a bank code, no QR address is built and QrCodeUrl stays
            // unset.
            if (!string.IsNullOrWhiteSpace(qrBaseUrl) && !string.IsNullOrEmpty(result.BankCode))
            {
                var query = new List<string>();
                if (amount is > 0)
                {
                    // The amount is added only when positive and is rounded to a whole number with
                    // decimal.Round's default to-even midpoint rule, e.g. 150000.5 becomes 150000.
                    query.Add("amount=" + decimal.Round(amount.Value, 0));
                }
                if (!string.IsNullOrWhiteSpace(addInfo))
                {
                    query.Add("addInfo=" + Uri.EscapeDataString(addInfo));
                }
                query.Add("accountName=" + Uri.EscapeDataString(result.AccountName));
                // The address is the base without its trailing slash, then
                // /{BankCode}-{AccountNumber}-compact2.png and the query. accountName is always
                // present, while amount and addInfo appear only when given; all values are
                // URL-escaped except the rounded amount.
                result.QrCodeUrl = $"{qrBaseUrl.TrimEnd('/')}/{result.BankCode}-{result.AccountNumber}-compact2.png?{string.Join("&", query)}";
            }

            return result;
        }

        /// <summary>
        /// Shared by Search, as the page projection, and by GetActiveAccounts, in memory.
        /// TransactionCount is left for FillTransactionCounts.
        /// </summary>
        private static BankAccountItem ToItem(BankAccount x) => new()
        {
            Id = x.Id,
            CreatedTime = x.CreatedTime,
            CreatedBy = x.CreatedBy,
            CreatedByUserName = x.CreatedByUserName,
            UpdatedTime = x.UpdatedTime,
            UpdatedBy = x.UpdatedBy,
            UpdatedByUserName = x.UpdatedByUserName,
            AccountName = x.AccountName,
            AccountNumber = x.AccountNumber,
            BankName = x.Bank?.BrandName ?? string.Empty,
            BankCode = x.Bank?.BankCode ?? string.Empty,
            CurrentBalance = x.CurrentBalance,
            LastBalanceUpdate = x.LastBalanceUpdate,
            LastTransactionDate = x.LastTransactionDate,
            ManagerUserName = x.ManagerUser?.UserName ?? string.Empty,
            ManagerFullName = x.ManagerUser?.FullName ?? string.Empty,
            CanCollectCod = x.CanCollectCod
        };

        /// <summary>
        /// A single grouped count query covers all the ids; accounts with no transactions are
        /// missing from the result and get 0. An empty list makes no query.
        /// </summary>
        private async Task FillTransactionCounts(IEnumerable<BankAccountItem> items)
        {
            var ids = items.Select(x => x.Id).ToList();
            if (ids.Count == 0)
            {
                return;
            }
            var counts = await _transactionRepository.Query()
                .Where(x => ids.Contains(x.BankAccountId))
                .GroupBy(x => x.BankAccountId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Key, x => x.Count);
            foreach (var item in items)
            {
                item.TransactionCount = counts.TryGetValue(item.Id, out var count) ? count : 0;
            }
        }

        /// <summary>
        /// Uses binary units with up to two decimals: 500 gives "500 B", 1536 gives "1.5 KB" and
        /// 2621440 gives "2.5 MB".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes >= 1024 * 1024)
            {
                return $"{bytes / 1024m / 1024m:0.##} MB";
            }
            return bytes >= 1024 ? $"{bytes / 1024m:0.##} KB" : $"{bytes} B";
        }
    }
}

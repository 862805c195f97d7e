/*
 * Manages fuel card transactions: imports them from the first worksheet of an Excel bank
 * statement, lists and filters them, links them to fuel refills, marks them paid, edits them and
 * soft-deletes them. Import matches each sheet row to a card by normalized number, detects the
 * header layout, parses dates and signed amounts, and then skips, updates or inserts the row
 * against a minute-level duplicate key. Every query excludes rows flagged IsDeleted, and every
 * write stamps the updated time and the current user. After changes that affect a card's balance,
 * the card service's RecalculateDebtAsync runs once per affected card, after the rows are written.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

/// <summary>
/// The service keeps no state between calls beyond its injected repositories and card service, so
/// each public method loads what it needs by id and writes back through the repositories.
/// </summary>
public class FuelCardTransactionService : IFuelCardTransactionService
{
    private readonly IRepository<FuelCardTransaction> _transactionRepository;
    private readonly IRepository<FuelCardStatementImport> _importRepository;
    private readonly IRepository<FuelCard> _fuelCardRepository;
    private readonly IRepository<FuelRefill> _fuelRefillRepository;
    /// <summary>
    /// Used in this class only to call RecalculateDebtAsync after paid-flag, import, delete and
    /// edit changes; reconciliation does not call it.
    /// </summary>
    private readonly IFuelCardService _fuelCardService;

    public FuelCardTransactionService(
        IRepository<FuelCardTransaction> transactionRepository,
        IRepository<FuelCardStatementImport> importRepository,
        IRepository<FuelCard> fuelCardRepository,
        IRepository<FuelRefill> fuelRefillRepository,
        IFuelCardService fuelCardService)
    {
        _transactionRepository = transactionRepository;
        _importRepository = importRepository;
        _fuelCardRepository = fuelCardRepository;
        _fuelRefillRepository = fuelRefillRepository;
        _fuelCardService = fuelCardService;
    }

    /// <summary>
    /// Checks that the card exists and is not deleted, then hands the file to the history import
    /// scoped to that card, so every row in the sheet is attributed to it whatever any card-number
    /// column says. The new model sets no date window and no overwrite flag, so those stay at
    /// whatever a freshly built model holds.
    /// </summary>
    public async Task<BaseResult> ImportStatementAsync(FuelCardTransactionImportModel model, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            var fuelCard = await _fuelCardRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == model.FuelCardId && !x.IsDeleted);
            if (fuelCard == null)
            {
                result.Message = "Không tìm thấy thẻ xăng dầu";
                return result;
            }

            // The statement's rows are read by the transaction import, for this card only. The
            // not-found path above returns whatever Result a new BaseResult carries.
            return await ImportTransactionHistoryAsync(new FuelCardTransactionHistoryImportModel
            {
                File = model.File,
                FuelCardId = model.FuelCardId
            }, currentUser);
        }
        catch (Exception ex)
        {
            // Exceptions from the card lookup land here; the history import catches its own.
            // Result is not set on this path.
            result.Message = $"Lỗi: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Builds one query and narrows it step by step; each filter applies only when its predicate
    /// property is present, and all chosen filters combine with AND. A null param is replaced by an
    /// empty one so paging and sorting can still be applied.
    /// </summary>
    public async Task<SmartTableResult<FuelCardTransactionItem>> Search(SmartTableParam? param, int? fuelCardId = null)
    {
        param ??= new SmartTableParam();

        var data = _transactionRepository.Query()
            .Include(x => x.FuelCard)
            .Where(x => !x.IsDeleted);

        if (fuelCardId.HasValue)
        {
            data = data.Where(x => x.FuelCardId == fuelCardId.Value);
        }

        if (param.Search?.PredicateObject != null)
        {
            // PredicateObject is read through dynamic, so property access and the typed
            // assignments below are resolved at runtime; a value that cannot convert to the
            // declared type throws, and this method catches nothing, so the exception reaches the
            // caller.
            dynamic predicate = param.Search.PredicateObject;
            if (predicate.Keyword != null)
            {
                // The keyword is lowercased and trimmed before use; a whitespace-only keyword
                // becomes empty and adds no filter. The match is a substring test on either the
                // card number or the location, so "1234" finds any card whose number contains
                // those digits.
                string keyword = predicate.Keyword.ToString().ToLower().Trim();
                if (!string.IsNullOrEmpty(keyword))
                {
                    data = data.Where(x =>
                        x.FuelCard.CardNumber.ToLower().Contains(keyword) ||
                        x.Location.ToLower().Contains(keyword));
                }
            }
            // The range filter applies only when both ends are given; one end alone is ignored.
            // Each end is moved to local time and widened by the StartOfDay and EndOfDay helpers,
            // so choosing the same date for both ends covers that day.
            if (predicate.TransactionStart != null && predicate.TransactionEnd != null)
            {
                DateTimeOffset fromDate = predicate.TransactionStart;
                DateTimeOffset toDate = predicate.TransactionEnd;
                var startParam = fromDate.ToLocalTime().StartOfDay();
                var endParam = toDate.ToLocalTime().EndOfDay();
                data = data.Where(x => x.TransactionDate >= startParam && x.TransactionDate <= endParam);
            }
            // A refill id of zero counts the same as no refill, so the two branches split every
            // row: true keeps ids above zero, false keeps null or zero.
            if (predicate.HasRefill != null)
            {
                bool hasRefill = predicate.HasRefill;
                if (hasRefill)
                {
                    data = data.Where(x => x.FuelRefillId.HasValue && x.FuelRefillId.Value > 0);
                }
                else
                {
                    data = data.Where(x => !x.FuelRefillId.HasValue || x.FuelRefillId.Value == 0);
                }
            }
            if (predicate.IsPaidToBank != null)
            {
                bool isPaid = predicate.IsPaidToBank;
                data = data.Where(x => x.IsPaidToBank == isPaid);
            }
            if (predicate.FuelCardStatementId != null)
            {
                int statementId = predicate.FuelCardStatementId;
                data = data.Where(x => x.FuelCardStatementId == statementId);
            }
        }

        // The sort is overwritten unconditionally, so any sort the caller sent is ignored and
        // results always come newest first.
        param.Sort = new Sort { Predicate = "TransactionDate", Reverse = true };

        // ToSmartTableResultAsync applies the paging in param and maps each entity with ToItem;
        // FuelCard is included above so each mapped entity has its card loaded.
        var result = await data.ToSmartTableResultAsync(param, x => x.ToItem());
        return result;
    }

    /// <summary>
    /// Returns null both when no row has the id and when the row is soft-deleted.
    /// </summary>
    public async Task<FuelCardTransactionItem?> GetByIdAsync(Guid id)
    {
        var transaction = await _transactionRepository.Query()
            .Include(x => x.FuelCard)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        return transaction?.ToItem();
    }

    /// <summary>
    /// Links a transaction and a refill in both directions: the transaction stores the refill id
    /// and is flagged reconciled, and the refill stores the transaction id. Both records must exist
    /// and not be deleted; either one missing returns a message before anything changes.
    /// </summary>
    public async Task<BaseResult> ReconcileWithRefillAsync(Guid transactionId, int fuelRefillId, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            var transaction = await _transactionRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == transactionId && !x.IsDeleted);
            if (transaction == null)
            {
                result.Message = "Không tìm thấy giao dịch";
                return result;
            }

            var fuelRefill = await _fuelRefillRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == fuelRefillId && !x.IsDeleted);
            if (fuelRefill == null)
            {
                result.Message = "Không tìm thấy lần đổ dầu";
                return result;
            }

            transaction.FuelRefillId = fuelRefillId;
            transaction.IsReconciled = true;
            transaction.UpdatedTime = DateTimeOffset.Now;
            transaction.UpdatedBy = currentUser.UserId;
            transaction.UpdatedByUserName = currentUser.UserName;

            fuelRefill.FuelCardTransactionId = transactionId;
            fuelRefill.UpdatedTime = DateTimeOffset.Now;
            fuelRefill.UpdatedBy = currentUser.UserId;
            fuelRefill.UpdatedByUserName = currentUser.UserName;

            // The two updates are separate repository calls; if the second throws, the catch below
            // replaces the message with the error text.
            await _transactionRepository.UpdateAsync(transaction);
            await _fuelRefillRepository.UpdateAsync(fuelRefill);

            result.Result = Lada.Framework.DTO.Result.Success;
            result.Message = "Đối soát thành công";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Flags one transaction as paid to the bank, stamping PaidToBank with the current time, then
    /// recalculates the card's debt.
    /// </summary>
    public async Task<BaseResult> MarkAsPaidToBankAsync(Guid transactionId, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            var transaction = await _transactionRepository.Query()
                .Include(x => x.FuelCard)
                .FirstOrDefaultAsync(x => x.Id == transactionId && !x.IsDeleted);

            if (transaction == null)
            {
                result.Message = "Không tìm thấy giao dịch";
                return result;
            }

            // An already-paid transaction returns early with a message and no write, so calling
            // this twice leaves the first payment time intact.
            if (transaction.IsPaidToBank)
            {
                result.Message = "Giao dịch đã được đánh dấu thanh toán";
                return result;
            }

            transaction.IsPaidToBank = true;
            transaction.PaidToBank = DateTimeOffset.Now;
            transaction.UpdatedTime = DateTimeOffset.Now;
            transaction.UpdatedBy = currentUser.UserId;
            transaction.UpdatedByUserName = currentUser.UserName;

            await _transactionRepository.UpdateAsync(transaction);

            result.Result = Lada.Framework.DTO.Result.Success;
            result.Message = "Đánh dấu đã thanh toán thành công";

            // Runs only after the update call has returned; an exception from the recalculation is
            // caught below and its text replaces the success message.
            await _fuelCardService.RecalculateDebtAsync(transaction.FuelCardId);
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Imports statement rows as transactions. Each row goes through: resolve the card, parse the
    /// date and apply the optional date window, parse a signed amount, read the text fields, check
    /// for an existing transaction on the same card, minute and raw amount, then insert, update or
    /// skip. Per-row failures are counted and the loop goes on; only a failure outside the loop
    /// marks the whole result as Failure.
    /// </summary>
    public async Task<FuelCardTransactionImportResult> ImportTransactionHistoryAsync(FuelCardTransactionHistoryImportModel model, CurrentUser currentUser)
    {
        var result = new FuelCardTransactionImportResult();

        try
        {
            // 1. Validate FuelCard if specified
            FuelCard? selectedFuelCard = null;
            // A FuelCardId of zero or less counts as no card, so the sheet's card-number column
            // decides the card for each row.
            if (model.FuelCardId.HasValue && model.FuelCardId.Value > 0)
            {
                selectedFuelCard = await _fuelCardRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == model.FuelCardId.Value && !x.IsDeleted);

                if (selectedFuelCard == null)
                {
                    result.Message = $"Không tìm thấy thẻ xăng dầu với ID {model.FuelCardId.Value}";
                    return result;
                }
            }

            // Cache all fuel cards for lookup
            var allFuelCards = selectedFuelCard != null
                ? new List<FuelCard> { selectedFuelCard }
                : await _fuelCardRepository.Query()
                    .Where(x => !x.IsDeleted)
                    .ToListAsync();

            // Keys are normalized card numbers compared without case; when two cards normalize to
            // the same key, the first one loaded keeps the slot. With a selected card the
            // dictionary holds only that card, and the row loop never consults it.
            var fuelCardDict = new Dictionary<string, FuelCard>(StringComparer.OrdinalIgnoreCase);
            foreach (var card in allFuelCards)
            {
                var normalizedCardNumber = NormalizeCardNumber(card.CardNumber);
                if (!fuelCardDict.ContainsKey(normalizedCardNumber))
                {
                    fuelCardDict[normalizedCardNumber] = card;
                }
            }

            // 2. Read Excel file once and process in memory
            using var stream = model.File.OpenReadStream();
            // ExcelPackage reads the workbook from the upload stream; both are disposed when the
            // method returns. Only the first worksheet is read.
            using var package = new ExcelPackage(stream);

            if (package.Workbook.Worksheets.Count == 0)
            {
                result.Message = "File Excel không có worksheet nào";
                return result;
            }

            var worksheet = package.Workbook.Worksheets[0];
            // Dimension is null for an empty sheet, which gives zero rows and columns and leads to
            // the no-data return below.
            var rowCount = worksheet.Dimension?.End.Row ?? 0;
            var colCount = worksheet.Dimension?.End.Column ?? 0;

            // Row 1 is always taken as the header row; data rows start at row 2.
            if (rowCount < 2) // Header + at least 1 row
            {
                result.Message = "File Excel không có dữ liệu";
                return result;
            }

            // Auto-detect column indices
            var columnMap = MapColumnIndices(worksheet, colCount);

            // Validate card number column
            if (selectedFuelCard == null && columnMap.CardNumberCol == 0)
            {
                result.Message = "Không tìm thấy cột 'Tài khoản thẻ' hoặc 'Số thẻ' trong file Excel";
                return result;
            }

            // importedFuelCardIds collects cards that received an inserted row and drives the debt
            // recalculation after the loop; cards touched only by overwrites are not added.
            // unknownCardNumbers is a set, so a number that misses on many rows is listed once in
            // UnknownCards but still adds a warning for each row.
            var importedFuelCardIds = new HashSet<int>();
            var unknownCardNumbers = new HashSet<string>();

            // TotalRows is incremented after the try/catch, so a continue bypasses it: rows
            // skipped, flagged as duplicates or with an unparseable date are left out of
            // TotalRows, while processed rows and rows that threw are counted.
            for (int row = 2; row <= rowCount; row++)
            {
                try
                {
                    // Determine card for this row
                    FuelCard? fuelCard;
                    // With a selected card the card column is never read, which is why a sheet
                    // without one is accepted in that case.
                    if (selectedFuelCard != null)
                    {
                        fuelCard = selectedFuelCard;
                    }
                    else
                    {
                        // Try to find card by card number with flexible matching
                        var rowCardNumberText = worksheet.Cells[row, columnMap.CardNumberCol].Text?.Trim();
                        // A blank card cell counts as skipped without a warning, unlike an
                        // unmatched number below.
                        if (string.IsNullOrEmpty(rowCardNumberText))
                        {
                            result.SkippedRows++;
                            continue;
                        }

                        // The exact dictionary lookup is tried first; the partial match runs only
                        // on a miss and scans the full card list.
                        var normalizedRowCardNumber = NormalizeCardNumber(rowCardNumberText);

                        // First, try exact match after normalization
                        if (!fuelCardDict.TryGetValue(normalizedRowCardNumber, out fuelCard))
                        {
                            // If not found, try partial matching
                            fuelCard = FindCardByPartialMatch(allFuelCards, rowCardNumberText);
                        }

                        // An unmatched card is recorded three ways: in the unknown set, as a
                        // skipped row and as a warning naming the sheet row.
                        if (fuelCard == null)
                        {
                            unknownCardNumbers.Add(rowCardNumberText);
                            result.SkippedRows++;
                            result.Warnings.Add($"Dòng {row}: Không tìm thấy thẻ '{rowCardNumberText}' trong hệ thống");
                            continue;
                        }
                    }

                    // Parse transaction date
                    var transactionDate = ParseTransactionDate(worksheet, row, columnMap);
                    // An unparseable date counts as an error rather than a skip. With no date
                    // column mapped, ParseTransactionDate returns the current time, so this branch
                    // is reached only when a date column exists.
                    if (!transactionDate.HasValue)
                    {
                        result.ErrorRows++;
                        result.ErrorMessages.Add($"Dòng {row}: Không thể parse ngày giao dịch");
                        continue;
                    }

                    // Apply filters if specified
                    if (model.FromDate.HasValue && transactionDate < model.FromDate.Value)
                    {
                        // Rows outside the optional window are skipped, not errors; the bounds are
                        // inclusive, since only strictly earlier or later times leave. The
                        // comparison uses the full date and time, so a ToDate at midnight excludes
                        // rows later that same day.
                        result.SkippedRows++;
                        continue;
                    }
                    if (model.ToDate.HasValue && transactionDate > model.ToDate.Value)
                    {
                        result.SkippedRows++;
                        continue;
                    }

                    // Parse amount with RAW value preservation
                    var rawAmount = ParseAmount(worksheet, row, columnMap);
                    // Amount is always the magnitude and RawAmount keeps the sign from the sheet;
                    // a debit of 150,000 parses to -150000, giving Amount 150000 and an expense.
                    // Only a positive raw amount is a payment, so zero is treated as an expense.
                    var amount = Math.Abs(rawAmount);

                    // Determine if this is a payment (bank credit) or expense (bank debit)
                    //  -> RawAmount < 0 = chi tiêu (trừ vào balance)
                    //  -> RawAmount > 0 = thanh toán (cộng vào balance)
                    bool isPayment = rawAmount > 0;

                    // Parse other fields
                    var currency = columnMap.CurrencyCol > 0
                        ? worksheet.Cells[row, columnMap.CurrencyCol].Text?.Trim() ?? "VND"
                        : "VND";

                    // Each optional column yields an empty string when unmapped or blank. The VND
                    // fallback for currency only replaces a null cell text, so an empty currency
                    // cell gives "" here, and VND is applied when the entity is built.
                    var transactionType = columnMap.TransactionTypeCol > 0
                        ? worksheet.Cells[row, columnMap.TransactionTypeCol].Text?.Trim() ?? ""
                        : "";

                    var location = columnMap.LocationCol > 0
                        ? worksheet.Cells[row, columnMap.LocationCol].Text?.Trim() ?? ""
                        : "";

                    var status = columnMap.StatusCol > 0
                        ? worksheet.Cells[row, columnMap.StatusCol].Text?.Trim() ?? ""
                        : "";

                    var description = columnMap.DescriptionCol > 0
                        ? worksheet.Cells[row, columnMap.DescriptionCol].Text?.Trim() ?? ""
                        : "";

                    // Extract transaction type from description if not found
                    if (!string.IsNullOrEmpty(description))
                    {
                        // When the sheet has no type column, the first space-delimited word of the
                        // description becomes the type; "POS STATION 12" gives "POS". When there
                        // is no location column, the whole description is used as the location.
                        if (string.IsNullOrEmpty(transactionType))
                        {
                            var typeMatch = description.Split(' ', 2);
                            transactionType = typeMatch[0];
                        }

                        if (string.IsNullOrEmpty(location))
                        {
                            location = description;
                        }
                    }

                    // Shinhan bank: positive amounts are treated as expenses
                    if (rawAmount > 0 && fuelCard.BankName != null && fuelCard.BankName.Contains("Shinhan", StringComparison.OrdinalIgnoreCase))
                    {
                        // For a card whose bank name contains the checked bank string, a positive
                        // amount is flipped to negative and treated as an expense; 500000 becomes
                        // -500000, with Amount 500000 and isPayment false. The flip comes before
                        // the duplicate check, so duplicates are matched on the flipped value.
                        rawAmount = -rawAmount;
                        amount = Math.Abs(rawAmount);
                        isPayment = false;
                    }

                    // Normalize currency for EF Core mapping
                    if (!string.IsNullOrEmpty(currency))
                    {
                        // Removing inner spaces turns values like "V N D" into "VND"; empty text
                        // is left alone here and replaced by the default when the entity is built.
                        currency = currency.Replace(" ", "").Trim();
                    }

                    // Build raw data string
                    var rawData = BuildRawData(worksheet, row, colCount);

                    // Check for duplicate (same card, same date and minute, same raw amount, not deleted)
                    bool isDuplicate = await _transactionRepository.Query()
                        .AnyAsync(x => x.FuelCardId == fuelCard.Id
                                && x.TransactionDate.Year == transactionDate.Value.Year
                                && x.TransactionDate.Month == transactionDate.Value.Month
                                && x.TransactionDate.Day == transactionDate.Value.Day
                                && x.TransactionDate.Hour == transactionDate.Value.Hour
                                && x.TransactionDate.Minute == transactionDate.Value.Minute
                                && x.RawAmount == rawAmount
                                && !x.IsDeleted);

                    // The duplicate key is the card, the transaction time to the minute and the
                    // signed RawAmount, so two purchases of the same amount within one minute on
                    // one card are treated as one. A duplicate is skipped only when
                    // OverwriteExisting equals false and updated only when it equals true; every
                    // other case inserts.
                    if (isDuplicate && model.OverwriteExisting == false)
                    {
                        result.DuplicateRows++;
                        continue;
                    }

                    // Create new transaction
                    var newTransaction = new FuelCardTransaction
                    {
                        Id = Guid.NewGuid(),
                        FuelCardId = fuelCard.Id,
                        TransactionDate = transactionDate.Value,
                        Amount = amount,
                        RawAmount = rawAmount,
                        Currency = string.IsNullOrEmpty(currency) ? "VND" : currency,
                        TransactionType = isPayment ? "Thanh toán" : TruncateString(
                            string.IsNullOrEmpty(transactionType)
                                ? "Chi tiêu"
                                : transactionType,
                            50), // Truncate to match DB column limit
                        Location = TruncateString(location, 512),
                        Status = ParseTransactionStatus(status),
                        RawData = TruncateString(rawData, 4000), // Truncate to avoid DB error
                        // Store original Excel row number for traceability
                        ImportRowNumber = row,
                        IsReconciled = false,
                        IsPaidToBank = isPayment, // Payment transactions (RawAmount > 0) are already paid
                        PaidToBank = isPayment ? transactionDate.Value : null,
                        CreatedTime = DateTimeOffset.Now,
                        UpdatedTime = DateTimeOffset.Now,
                        CreatedBy = currentUser.UserId,
                        CreatedByUserName = currentUser.UserName,
                        UpdatedBy = currentUser.UserId,
                        UpdatedByUserName = currentUser.UserName
                    };

                    // Overwrite existing if needed
                    if (isDuplicate && model.OverwriteExisting == true)
                    {
                        // This lookup matches on the same date and minute as the duplicate check,
                        // so it updates a row that triggered that check.
                        var existing = await _transactionRepository.Query()
                            .FirstOrDefaultAsync(x => x.FuelCardId == fuelCard.Id
                                && x.TransactionDate.Year == transactionDate.Value.Year
                                && x.TransactionDate.Month == transactionDate.Value.Month
                                && x.TransactionDate.Day == transactionDate.Value.Day
                                && x.TransactionDate.Hour == transactionDate.Value.Hour
                                && x.TransactionDate.Minute == transactionDate.Value.Minute
                                && x.RawAmount == rawAmount
                                && !x.IsDeleted);
                        // The update keeps the matched row's id, date, RawAmount, refill link and
                        // paid flags, and rewrites only the amount, currency, type, location,
                        // status and raw data from the sheet row. If this second lookup finds
                        // nothing, the row is neither updated nor inserted, yet it is still
                        // counted as processed below.
                        if (existing != null)
                        {
                            existing.Amount = amount;
                            existing.Currency = newTransaction.Currency;
                            existing.TransactionType = newTransaction.TransactionType;
                            existing.Location = newTransaction.Location;
                            existing.Status = newTransaction.Status;
                            existing.RawData = newTransaction.RawData;
                            existing.UpdatedTime = DateTimeOffset.Now;
                            existing.UpdatedBy = currentUser.UserId;
                            existing.UpdatedByUserName = currentUser.UserName;
                            await _transactionRepository.UpdateAsync(existing);
                        }
                    }
                    else
                    {
                        // A positive raw amount makes the row a payment: it gets the fixed payment
                        // label as its type, is flagged paid to the bank and takes its transaction
                        // date as the payment time. Other rows keep the parsed or first-word type,
                        // or the expense label when there is none, cut to 50 characters; location
                        // is cut to 512 and raw data to 4000. Only inserts add the card to the
                        // recalculation set.
                        await _transactionRepository.InsertAsync(newTransaction);
                        importedFuelCardIds.Add(fuelCard.Id);
                    }

                    // ProcessedRows and TotalAmountImported count both inserts and overwrites, and
                    // the total adds magnitudes, so payments and expenses both raise it: rows of
                    // -200000 and +50000 give 250000.
                    result.ProcessedRows++;
                    result.TotalAmountImported += amount;
                }
                catch (Exception ex)
                {
                    // A row that throws anywhere in its body, including in the database calls, is
                    // counted as an error with the sheet row number, and the loop moves on to the
                    // next row.
                    result.ErrorRows++;
                    result.ErrorMessages.Add($"Dòng {row}: {ex.Message}");
                }
                result.TotalRows++;
            }

            // Recalculate debt for all affected cards
            foreach (var cardId in importedFuelCardIds)
            {
                // Runs once per distinct card after the loop rather than once per row, because the
                // set removes repeats.
                await _fuelCardService.RecalculateDebtAsync(cardId);
            }

            // Add unknown card numbers to result
            result.UnknownCards = unknownCardNumbers.ToList();
            result.UnknownCardsCount = unknownCardNumbers.Count;

            result.Result = Lada.Framework.DTO.Result.Success;
            // The summary shows ProcessedRows over TotalRows, then appends totals formatted with
            // "#,0", whose group separator follows the current culture, so 1250000 prints as
            // 1,250,000 or 1.250.000.
            result.Message = $"Import thành công: {result.ProcessedRows}/{result.TotalRows} giao dịch";
            if (result.TotalAmountImported > 0)
            {
                result.Message += $" (Chi tiêu: {result.TotalAmountImported:#,0} ₫)";
            }
            if (result.TotalPaymentImported > 0)
            {
                result.Message += $" (Thanh toán NH: {result.TotalPaymentImported:#,0} ₫)";
            }
            if (result.UnknownCardsCount > 0)
            {
                result.Message += $". Có {result.UnknownCardsCount} số thẻ không tìm thấy trong hệ thống.";
            }
        }
        catch (Exception ex)
        {
            // Only errors outside the row loop reach here, such as an unreadable file or a failed
            // card query. This is the only path in the method that sets Failure; the early returns
            // above leave Result as a new result holds it.
            result.Result = Lada.Framework.DTO.Result.Failure;
            result.Message = $"Lỗi khi import: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Automatically map column indices by detecting header names
    /// </summary>
    private ColumnMapping MapColumnIndices(ExcelWorksheet worksheet, int endCol)
    {
        // Reads only row 1 and gives each column at most one role, because the checks form one
        // else-if chain tested in order. Each header is lowercased and its line breaks turned into
        // spaces first, so a header split over two lines still matches. Roles with no matching
        // header stay 0. When two columns match the same role the later one wins, except the
        // generic date role, which only fills an empty slot.
        var map = new ColumnMapping();

        for (int col = 1; col <= endCol; col++)
        {
            var headerText = worksheet.Cells[1, col].Text?.ToLower().Trim() ?? "";
            // Normalize newlines for reliable matching
            headerText = headerText.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();

            // Card number columns (highest priority)
            if (headerText.Contains("tài khoản thẻ") || headerText.Contains("số thẻ") || headerText.Contains("card number"))
            {
                // The card number is tested first, so a header such as "card number date" becomes
                // the card column and never the date.
                map.CardNumberCol = col;
            }
            // Date columns (high priority)
            else if (headerText.Contains("thời gian giao dịch"))
            {
                // This specific transaction-time header replaces any generic date column found
                // earlier, while the generic date checks below cannot replace a slot that is
                // already filled.
                map.DateCol = col; // Transaction time is preferred
            }
            else if (map.DateCol == 0 && (headerText.Contains("ngày giao dịch") || headerText.Contains("thời gian") ||
                     headerText.Contains("ngày") || headerText.Contains("date")))
            {
                map.DateCol = col;
            }
            // Currency column
            else if (headerText.Contains("loại tiền") || headerText.Contains("currency") ||
                     headerText.Contains("đơn vị tiền tệ") || headerText.Contains("tiền tệ"))
            {
                map.CurrencyCol = col;
            }
            // Amount columns
            else if (headerText.Contains("ghi có") || headerText.Contains("credit"))
            {
                // Mapping either credit or debit switches ParseAmount to the credit/debit path,
                // which then ignores AmountCol even if one was also found. A header like "số tiền
                // ghi có" lands here rather than in the amount role because credit is tested
                // first.
                map.CreditCol = col;
            }
            else if (headerText.Contains("ghi nợ") || headerText.Contains("debit"))
            {
                map.DebitCol = col;
            }
            else if (headerText.Contains("số tiền") || headerText.Contains("amount") ||
                     headerText.Contains("thành tiền") || headerText.Contains("giá trị"))
            {
                map.AmountCol = col;
            }
            // Description/Location columns
            else if (headerText.Contains("bộ phận giao dịch") || headerText.Contains("loại giao dịch") ||
                     headerText.Contains("transaction type"))
            {
                map.TransactionTypeCol = col;
            }
            else if (headerText.Contains("nội dung giao dịch") || headerText.Contains("nội dung") ||
                     headerText.Contains("description") || headerText.Contains("diễn giải"))
            {
                map.DescriptionCol = col;
            }
            else if (headerText.Contains("tên đại lý") || headerText.Contains("đại lý") ||
                     headerText.Contains("địa điểm") || headerText.Contains("location") ||
                     headerText.Contains("nơi"))
            {
                // Location keywords are tested after type and description, so a header that
                // contains both a description keyword and a location keyword takes the description
                // role.
                map.LocationCol = col;
            }
            // Status columns
            else if (headerText.Contains("yêu cầu thanh toán") || headerText.Contains("tình trạng") ||
                     headerText.Contains("status") || headerText.Contains("trạng thái"))
            {
                map.StatusCol = col;
            }
            // Reference/Confirmation columns
            else if (headerText.Contains("số cấp phép") || headerText.Contains("số bút toán") ||
                     headerText.Contains("reference") || headerText.Contains("mã giao dịch"))
            {
                map.ReferenceCol = col;
            }
        }

        return map;
    }

    /// <summary>
    /// Normalize card number for consistent matching
    /// Removes spaces, dashes, underscores, and asterisks
    /// </summary>
    private string NormalizeCardNumber(string cardNumber)
    {
        // Null or empty input gives "". Tracing "1234-5678 **** 9012": spaces go first, then the
        // dash, then the asterisks, leaving "123456789012".
        if (string.IsNullOrEmpty(cardNumber))
            return "";

        return cardNumber
            .Replace(" ", "")
            .Replace("-", "")
            .Replace("_", "")
            .Replace("*", "")
            .Trim();
    }

    /// <summary>
    /// Find card with flexible matching (partial/last-4-digits)
    /// </summary>
    private FuelCard? FindCardByPartialMatch(List<FuelCard> cards, string inputCardNumber)
    {
        // Three passes over the list, each returning the first card that fits: exact normalized
        // equality, then the same last four characters, then containment either way. List order
        // decides ties, so two cards ending in the same four digits resolve to the one loaded
        // first. Input "**** 9012" normalizes to "9012"; pass one fails unless a stored number is
        // exactly that, and pass two returns the first card ending in 9012.
        var normalizedInput = NormalizeCardNumber(inputCardNumber);

        if (string.IsNullOrEmpty(normalizedInput))
            return null;

        // Step 1: Exact match after normalization
        foreach (var card in cards)
        {
            var cardNumber = NormalizeCardNumber(card.CardNumber);
            if (cardNumber == normalizedInput)
                return card;
        }

        // Step 2: Ends-with match (last 4 digits)
        if (normalizedInput.Length >= 4)
        {
            // Inputs shorter than four characters skip this pass and go straight to the
            // containment pass.
            var last4 = normalizedInput.Substring(normalizedInput.Length - 4);
            foreach (var card in cards)
            {
                var cardNumber = NormalizeCardNumber(card.CardNumber);
                if (cardNumber.EndsWith(last4))
                    return card;
            }
        }

        // Step 3: Contains match
        foreach (var card in cards)
        {
            var cardNumber = NormalizeCardNumber(card.CardNumber);
            // Containment runs both ways, so a short input matches a card whose number contains
            // it, and a long input matches a card whose stored number is a fragment of it.
            if (cardNumber.Contains(normalizedInput) || normalizedInput.Contains(cardNumber))
                return card;
        }

        return null;
    }

    private DateTimeOffset? ParseTransactionDate(ExcelWorksheet worksheet, int row, ColumnMapping columnMap)
    {
        // The date comes from the typed cell value first, then an Excel serial number, then listed
        // text formats, then a vi-VN culture parse. With no date column mapped, every row gets the
        // current time instead of failing.
        if (columnMap.DateCol == 0) return DateTimeOffset.Now;

        var cell = worksheet.Cells[row, columnMap.DateCol];
        // A DateTime cell becomes a DateTimeOffset with the local offset unless its kind is UTC.
        if (cell.Value is DateTime dt) return new DateTimeOffset(dt);

        if (cell.Value is double oaDate)
        {
            try
            {
                // Numeric cells are read as Excel serial dates; FromOADate throws for values
                // outside its range, and that is swallowed so the text paths still get a try.
                var converted = DateTime.FromOADate(oaDate);
                return new DateTimeOffset(converted);
            }
            catch { }
        }

        var dateText = cell.Text?.Trim();
        if (string.IsNullOrEmpty(dateText)) return null;

        // Normalize excel multiline cell text like DD/MM/YYYY HH:mm:ss
        dateText = dateText.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
        while (dateText.Contains("  ")) dateText = dateText.Replace("  ", " ");

        // Formats are tried in order and the first exact match wins, so day-first layouts take
        // precedence: a text of 03/04 followed by a year means day 3 of month 4. The month-first
        // pattern is reached only when day-first fails, as when the second part is above 12.
        string[] formats = new[]
        {
            "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy", 
            "d/M/yyyy HH:mm:ss", "d/M/yyyy HH:mm", "d/M/yyyy", 
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd",
            "MM/dd/yyyy", "dd-MM-yyyy HH:mm:ss", "dd-MM-yyyy"
        };

        foreach (var format in formats)
        {
            if (DateTime.TryParseExact(dateText, format,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime result))
            {
                return new DateTimeOffset(result);
            }
        }

        // The vi-VN fallback accepts day-first layouts outside the list above; if it also fails
        // the method returns null, which the import counts as an error row.
        if (DateTime.TryParse(dateText, System.Globalization.CultureInfo.GetCultureInfo("vi-VN"), System.Globalization.DateTimeStyles.None, out DateTime fuzzy))
        {
            return new DateTimeOffset(fuzzy);
        }

        return null;
    }

    /// <summary>
    /// Returns a signed amount: negative for money out, positive for money in, zero when nothing
    /// can be read. Separate credit/debit columns take precedence; otherwise the single amount
    /// column's displayed text is parsed, and only a blank text falls back to the raw cell value.
    /// </summary>
    private decimal ParseAmount(ExcelWorksheet worksheet, int row, ColumnMapping columnMap)
    {
        // If we have separate Credit/Debit columns
        if (columnMap.HasSeparateCreditDebit)
        {
            return ParseAmountFromCreditDebit(worksheet, row, columnMap);
        }

        // Single amount column
        if (columnMap.AmountCol == 0)
            return decimal.Zero;

        // Reading the displayed text lets signs shown by the number format, such as parentheses,
        // set the sign; ParseAmountFromText itself falls back to the cell value when the text will
        // not parse.
        var amountText = worksheet.Cells[row, columnMap.AmountCol].Text?.Trim();
        if (!string.IsNullOrEmpty(amountText))
        {
            return ParseAmountFromText(amountText, worksheet.Cells[row, columnMap.AmountCol]);
        }

        // Try to get from cell value
        var cell = worksheet.Cells[row, columnMap.AmountCol];
        // Reached only when the displayed text is blank; these checks turn the numeric types a
        // cell value can hold into decimal, and anything else gives zero.
        if (cell.Value is double d) return (decimal)d;
        if (cell.Value is decimal dec) return dec;
        if (cell.Value is int i) return (decimal)i;
        if (cell.Value is long l) return (decimal)l;

        return decimal.Zero;
    }

    /// <summary>
    /// Parse amount from separate Credit and Debit columns
    /// </summary>
    private decimal ParseAmountFromCreditDebit(ExcelWorksheet worksheet, int row, ColumnMapping columnMap)
    {
        // Parse Debit (negative) first if exists
        if (columnMap.DebitCol > 0)
        {
            // Debit wins when both cells hold a value: a row with debit 100000 and credit 20000
            // returns -100000. Each side's own sign is dropped with Math.Abs and replaced by the
            // column's meaning, so a debit written as "-100,000" still gives -100000.
            var debitText = worksheet.Cells[row, columnMap.DebitCol].Text?.Trim();
            if (!string.IsNullOrEmpty(debitText))
            {
                var debit = ParseAmountFromText(debitText, worksheet.Cells[row, columnMap.DebitCol]);
                if (debit != decimal.Zero)
                {
                    return -Math.Abs(debit); // Debit = negative
                }
            }
        }

        // Parse Credit (positive) if exists
        if (columnMap.CreditCol > 0)
        {
            var creditText = worksheet.Cells[row, columnMap.CreditCol].Text?.Trim();
            if (!string.IsNullOrEmpty(creditText))
            {
                var credit = ParseAmountFromText(creditText, worksheet.Cells[row, columnMap.CreditCol]);
                if (credit != decimal.Zero)
                {
                    return Math.Abs(credit); // Credit = positive
                }
            }
        }

        // Both sides empty or zero gives zero, which the import treats as a zero-amount expense.
        return decimal.Zero;
    }

    /// <summary>
    /// Parse amount from text with currency symbols and formatting
    /// </summary>
    private decimal ParseAmountFromText(string amountText, ExcelRange cell)
    {
        if (string.IsNullOrEmpty(amountText))
            return decimal.Zero;

        // Check for negative indicators
        bool isNegative = amountText.Contains("-") || amountText.Contains("(") || amountText.Contains(")");

        // Remove currency symbols and formatting
        var cleanAmount = amountText
            .Replace("VND", "", StringComparison.OrdinalIgnoreCase)
            .Replace("USD", "", StringComparison.OrdinalIgnoreCase)
            .Replace("đ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("$", "")
            .Replace("(", "")
            .Replace(")", "")
            .Replace("-", "")
            .Replace(" ", "")
            .Trim();

        if (!string.IsNullOrEmpty(cleanAmount))
        {
            // Determine if dot or comma is a decimal separator by finding the last occurrence
            var lastDotIndex = cleanAmount.LastIndexOf('.');
            // When both separators appear, whichever occurs last is the decimal point: "1,234.56"
            // drops its commas to 1234.56, and "1.234,56" drops its dots and turns the comma into
            // a point, also 1234.56.
            var lastCommaIndex = cleanAmount.LastIndexOf(',');

            if (lastDotIndex >= 0 && lastCommaIndex >= 0)
            {
                if (lastDotIndex > lastCommaIndex)
                {
                    // Dot is the decimal separator (English style: 1,234.56)
                    cleanAmount = cleanAmount.Replace(",", "");
                }
                else
                {
                    // Comma is the decimal separator (Vietnamese style: 1.234,56)
                    cleanAmount = cleanAmount.Replace(".", "").Replace(",", ".");
                }
            }
            else if (lastCommaIndex >= 0)
            {
                // Only commas present. Check if every group after a comma has 3 digits (thousands)
                var parts = cleanAmount.Split(',');
                // Commas alone are thousands separators only if every group after a comma has
                // exactly three digits: "1,234,567" becomes 1234567, while "12,5" and "1,23"
                // become decimals, 12.5 and 1.23.
                bool isThousandsSeparator = parts.Length > 1;
                for (int i = 1; i < parts.Length && isThousandsSeparator; i++)
                {
                    if (parts[i].Length != 3)
                    {
                        isThousandsSeparator = false;
                    }
                }
                
                if (isThousandsSeparator)
                {
                    cleanAmount = cleanAmount.Replace(",", "");
                }
                else
                {
                    // Vietnamese style decimal separator
                    cleanAmount = cleanAmount.Replace(",", ".");
                }
            }
            else if (lastDotIndex >= 0)
            {
                // Only dots present. Check if it's multiple dots or one dot
                var parts = cleanAmount.Split('.');
                // Dots alone are thousands separators when there are two or more dots, or one dot
                // followed by exactly three digits: "1.500" becomes 1500 and "1.500.000" becomes
                // 1500000, while "1.5" and "1.50" stay decimals.
                bool isThousandsSeparator = parts.Length > 2 || (parts.Length == 2 && parts[1].Length == 3);
                
                if (isThousandsSeparator)
                {
                    cleanAmount = cleanAmount.Replace(".", "");
                }
                // A single dot is kept as the decimal separator unless exactly three digits follow it
            }

            // The cleaned text is parsed with NumberStyles.Any and the invariant culture; the sign
            // was stripped earlier and is reapplied here from the flag.
            if (decimal.TryParse(cleanAmount,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal decimalValue))
            {
                return isNegative ? -Math.Abs(decimalValue) : decimalValue;
            }
        }

        // Try to get numeric value
        var cellValue = cell?.Value;
        // Reached when cleaning leaves nothing parseable, such as a cell whose text was only a
        // currency code; that gives zero unless the cell's value is numeric.
        if (cellValue is double d) return (decimal)d;
        if (cellValue is decimal dec) return dec;
        if (cellValue is int i2) return (decimal)i2;
        if (cellValue is long l) return (decimal)l;

        return decimal.Zero;
    }

    /// <summary>
    /// Maps free status text to one of three states by keyword, tested in the order success,
    /// pending, cancelled; blank or unrecognized text counts as Success. Matching is by substring
    /// on the lowercased text, so text holding both a success keyword and a cancel keyword becomes
    /// Success.
    /// </summary>
    private FuelCardTransactionStatus ParseTransactionStatus(string statusText)
    {
        if (string.IsNullOrEmpty(statusText))
            return FuelCardTransactionStatus.Success;

        var statusLower = statusText.ToLower();

        if (statusLower.Contains("success") || statusLower.Contains("thành công") ||
            statusLower.Contains("đã xử lý") || statusLower.Contains("hoàn thành"))
            return FuelCardTransactionStatus.Success;

        if (statusLower.Contains("pending") || statusLower.Contains("chờ"))
            return FuelCardTransactionStatus.Pending;

        if (statusLower.Contains("cancel") || statusLower.Contains("hủy") ||
            statusLower.Contains("fail") || statusLower.Contains("lỗi") || statusLower.Contains("thất bại"))
            return FuelCardTransactionStatus.Cancelled;

        return FuelCardTransactionStatus.Success;
    }

    private string BuildRawData(ExcelWorksheet worksheet, int row, int endCol)
    {
        // Keeps a trace of the row: the text of the first 20 columns, blank cells left out, joined
        // with "|". Because blanks are dropped, positions are not kept: cells "A", "", "B" give
        // "A|B".
        var parts = new List<string>();

        // Limit columns to avoid huge data
        int maxColumnsToRead = Math.Min(endCol, 20);

        for (int col = 1; col <= maxColumnsToRead; col++)
        {
            var cellText = worksheet.Cells[row, col].Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(cellText))
            {
                parts.Add(cellText);
            }
        }

        return string.Join("|", parts);
    }

    /// <summary>
    /// Truncate string to avoid DB insertion errors
    /// </summary>
    private static string TruncateString(string input, int maxLength)
    {
        // Null and empty both come back as empty, so optional text fields are stored as "" rather
        // than null; longer input keeps its first maxLength characters.
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        if (input.Length > maxLength)
            return input.Substring(0, maxLength);

        return input;
    }

    /// <summary>
    /// Delete a single transaction and recalculate debt
    /// </summary>
    public async Task<BaseResult> DeleteAsync(Guid transactionId, CurrentUser currentUser)
    {
        // Soft delete: the row is flagged IsDeleted, which hides it from every query in this
        // service. If it was linked to a refill, the refill's back-reference is cleared, and the
        // card's debt is recalculated last.
        var result = new BaseResult();
        try
        {
            var transaction = await _transactionRepository.Query()
                .Include(x => x.FuelCard)
                .FirstOrDefaultAsync(x => x.Id == transactionId && !x.IsDeleted);

            if (transaction == null)
            {
                result.Message = "Không tìm thấy giao dịch";
                return result;
            }

            // Soft delete the transaction
            transaction.IsDeleted = true;
            transaction.UpdatedTime = DateTimeOffset.Now;
            transaction.UpdatedBy = currentUser.UserId;
            transaction.UpdatedByUserName = currentUser.UserName;

            await _transactionRepository.UpdateAsync(transaction);

            // If transaction is reconciled with a fuel refill, unlink it
            if (transaction.FuelRefillId.HasValue && transaction.FuelRefillId.Value > 0)
            {
                // The refill is found through the transaction's FuelRefillId; a refill that is
                // already deleted is left unchanged.
                var fuelRefill = await _fuelRefillRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == transaction.FuelRefillId.Value && !x.IsDeleted);
                if (fuelRefill != null)
                {
                    fuelRefill.FuelCardTransactionId = null;
                    fuelRefill.UpdatedTime = DateTimeOffset.Now;
                    fuelRefill.UpdatedBy = currentUser.UserId;
                    fuelRefill.UpdatedByUserName = currentUser.UserName;
                    await _fuelRefillRepository.UpdateAsync(fuelRefill);
                }
            }

            await _transactionRepository.UpdateAsync(transaction);
            // Recalculation runs last, after the transaction and any linked refill have been
            // updated.
            await _fuelCardService.RecalculateDebtAsync(transaction.FuelCardId);

            result.Result = Lada.Framework.DTO.Result.Success;
            result.Message = "Xóa giao dịch thành công";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Bulk delete multiple transactions
    /// </summary>
    public async Task<BaseResult> BulkDeleteAsync(List<Guid> transactionIds, CurrentUser currentUser)
    {
        // Bulk form of DeleteAsync: loads all listed ids in one query, soft-deletes each row,
        // unlinks its refill, and recalculates each affected card once at the end.
        var result = new BaseResult();
        try
        {
            if (transactionIds == null || transactionIds.Count == 0)
            {
                result.Message = "Không có giao dịch nào được chọn";
                return result;
            }

            // Ids that do not exist or are already deleted are dropped here without notice, so the
            // count in the message is the number actually deleted: 5 ids with 2 already deleted
            // report 3.
            var transactions = await _transactionRepository.Query()
                .Include(x => x.FuelCard)
                .Where(x => transactionIds.Contains(x.Id) && !x.IsDeleted)
                .ToListAsync();

            if (transactions.Count == 0)
            {
                result.Message = "Không tìm thấy giao dịch nào";
                return result;
            }

            // The set means a card with many deleted rows is recalculated once; repeated ids in
            // the input also collapse, because the query returns each row once.
            var cardsToUpdate = new HashSet<int>();
            foreach (var transaction in transactions)
            {
                transaction.IsDeleted = true;
                transaction.UpdatedTime = DateTimeOffset.Now;
                transaction.UpdatedBy = currentUser.UserId;
                transaction.UpdatedByUserName = currentUser.UserName;

                cardsToUpdate.Add(transaction.FuelCardId);

                // Unlink from fuel refill if needed
                if (transaction.FuelRefillId.HasValue && transaction.FuelRefillId.Value > 0)
                {
                    // The refill is looked up separately for each linked transaction inside the
                    // loop.
                    var fuelRefill = await _fuelRefillRepository.Query()
                        .FirstOrDefaultAsync(x => x.Id == transaction.FuelRefillId.Value && !x.IsDeleted);
                    if (fuelRefill != null)
                    {
                        fuelRefill.FuelCardTransactionId = null;
                        fuelRefill.UpdatedTime = DateTimeOffset.Now;
                        fuelRefill.UpdatedBy = currentUser.UserId;
                        fuelRefill.UpdatedByUserName = currentUser.UserName;
                        await _fuelRefillRepository.UpdateAsync(fuelRefill);
                    }
                }

                await _transactionRepository.UpdateAsync(transaction);
            }

            // Recalculate debt for all affected cards
            foreach (var cardId in cardsToUpdate)
            {
                await _fuelCardService.RecalculateDebtAsync(cardId);
            }

            result.Result = Lada.Framework.DTO.Result.Success;
            result.Message = $"Đã xóa {transactions.Count} giao dịch thành công";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Update a fuel card transaction
    /// </summary>
    public async Task<BaseResult> UpdateAsync(FuelCardTransactionUpdateModel model, CurrentUser currentUser)
    {
        // Overwrites the editable fields and recalculates the card's debt; the date, currency,
        // paid flags and refill link stay as stored.
        var result = new BaseResult();
        try
        {
            var transaction = await _transactionRepository.Query()
                .Include(x => x.FuelCard)
                .FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);
            if (transaction == null)
            {
                result.Message = "Không tìm thấy giao dịch";
                return result;
            }

            // Update amount
            transaction.RawAmount = model.RawAmount;
            // RawAmount carries the sign and Amount its magnitude, the same rule the import uses:
            // a RawAmount of -250000 stores Amount 250000.
            transaction.Amount = Math.Abs(model.RawAmount);
            transaction.TransactionType = model.TransactionType;
            transaction.Location = model.Location;
            transaction.ProcessNote = model.ProcessNote;
            transaction.UpdatedTime = DateTimeOffset.Now;
            transaction.UpdatedBy = currentUser.UserId;
            transaction.UpdatedByUserName = currentUser.UserName;

            await _transactionRepository.UpdateAsync(transaction);

            // Recalculate debt for this fuel card
            await _fuelCardService.RecalculateDebtAsync(transaction.FuelCardId);

            result.Result = Lada.Framework.DTO.Result.Success;
            result.Message = "Cập nhật giao dịch thành công";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Lists a card's transactions on the given local day that have no refill link, oldest first.
    /// Unlike the no-refill filter in Search, only a null FuelRefillId counts here, so a stored
    /// zero is excluded.
    /// </summary>
    public async Task<List<FuelCardTransactionItem>> GetUnreconciledTransactionsByCardAndDateAsync(int fuelCardId, DateTimeOffset date)
    {
        // The day is taken in local time from the input's instant, so an input late in the evening
        // under another offset can fall on a different local day.
        var startOfDay = date.ToLocalTime().StartOfDay();
        var endOfDay = date.ToLocalTime().EndOfDay();

        var transactions = await _transactionRepository.Query()
            .Include(x => x.FuelCard)
            .Where(x => !x.IsDeleted
                && x.FuelCardId == fuelCardId 
                && x.TransactionDate >= startOfDay 
                && x.TransactionDate <= endOfDay
                && x.FuelRefillId == null) // Only unreconciled
            .OrderBy(x => x.TransactionDate)
            .ToListAsync();

        return transactions.Select(x => x.ToItem()).ToList();
    }

    /// <summary>
    /// Helper class for column mapping
    /// </summary>
    private class ColumnMapping
    {
        /// <summary>
        /// Holds 1-based worksheet column indices; 0 means the header was not found, and the import
        /// and parsing methods check for 0 before reading a role's cells.
        /// </summary>
        public int CardNumberCol { get; set; }
        public int DateCol { get; set; }
        public int AmountCol { get; set; }
        public int CreditCol { get; set; }  // Cột ghi có (thu)
        public int DebitCol { get; set; }   // Cột ghi nợ (chi)
        public int CurrencyCol { get; set; }
        public int TransactionTypeCol { get; set; }
        public int LocationCol { get; set; }
        public int StatusCol { get; set; }
        public int DescriptionCol { get; set; }
        public int ReferenceCol { get; set; }

        /// <summary>
        /// Check if we have separate Credit/Debit columns
        /// </summary>
        public bool HasSeparateCreditDebit => CreditCol > 0 || DebitCol > 0;
    }
}

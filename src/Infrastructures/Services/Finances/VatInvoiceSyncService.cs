/*
 * Fetches invoices of one direction (1 or 2) for a date range from a paged HTTP invoice API and
 * upserts each one into the invoice table. It then writes one sync-log row per run with the
 * status, the insert and update counts and any error. SyncInvoicesFromAPI drives the work: it
 * validates, reads the connection settings, requests page after page and passes every numbered row
 * to UpsertAsync, whose true or false return feeds the counters. The two yesterday methods fix the
 * range to the previous calendar day and tag the run Auto, and GetLastSyncInfo reads back the
 * newest log row.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Pulls VAT invoices of the company's tax code from the Misa e-invoice API (section "MisaInvoice":
/// BaseUrl, ApiKey, TaxCode) page by page and stores them, one row per invoice (template, symbol,
/// number, seller and direction); a re-pulled invoice updates its row. Every run is logged.
/// </summary>
public class VatInvoiceSyncService : IVatInvoiceSyncService
{
    private const int PageSize = 100;
    private const string StatusSuccess = "Success";
    private const string StatusFailed = "Failed";

    /// <summary>
    /// Shared by every call; case-insensitive matching lets response properties bind to Data, Total
    /// and the row fields whatever their letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IRepository<VatInvoice> _invoiceRepository;
    private readonly IRepository<VatInvoiceSyncLog> _logRepository;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<VatInvoiceSyncService> _logger;

    public VatInvoiceSyncService(
        IRepository<VatInvoice> invoiceRepository,
        IRepository<VatInvoiceSyncLog> logRepository,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<VatInvoiceSyncService> logger)
    {
        _invoiceRepository = invoiceRepository;
        _logRepository = logRepository;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Validation failures return before the try block and so write no log row; any run that passes
    /// validation writes exactly one log row at the end, whether it succeeded or failed. On success
    /// only Message is set, and Result keeps its default.
    /// </summary>
    public async Task<BaseResult> SyncInvoicesFromAPI(
        DateTimeOffset fromDate,
        DateTimeOffset toDate,
        string syncType = "Manual",
        int? userId = null,
        int invoiceDirection = 1)
    {
        var result = new BaseResult();
        // The log is built before paging so its counters can grow row by row; CreatedBy falls back
        // to 0 for runs without a user, such as the Auto ones.
        var log = new VatInvoiceSyncLog
        {
            SyncType = syncType,
            InvoiceDirection = invoiceDirection,
            FromDate = fromDate,
            ToDate = toDate,
            UserId = userId,
            CreatedBy = userId ?? 0,
            CreatedTime = DateTimeHelper.CurrentTime()
        };

        if (invoiceDirection is not (1 or 2))
        {
            result.Result = Result.Fail;
            result.Message = "Chiều hóa đơn không hợp lệ (1 = bán ra, 2 = mua vào)";
            return result;
        }
        if (fromDate > toDate)
        {
            result.Result = Result.Fail;
            result.Message = "Ngày bắt đầu phải nhỏ hơn hoặc bằng ngày kết thúc";
            return result;
        }

        try
        {
            var section = _configuration.GetSection("MisaInvoice");
            var baseUrl = section["BaseUrl"];
            var taxCode = section["TaxCode"];
            // Missing settings throw inside the try, so the run is logged as Failed with this
            // message rather than escaping to the caller.
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(taxCode))
            {
                throw new InvalidOperationException("Chưa cấu hình kết nối Misa (MisaInvoice:BaseUrl, MisaInvoice:TaxCode)");
            }

            var client = _httpClientFactory.CreateClient("MisaInvoice");
            var apiKey = section["ApiKey"];
            // One timestamp for the whole run: every invoice touched gets the same SyncTime and
            // UpdatedTime, and new ones the same CreatedTime.
            var syncTime = DateTimeHelper.CurrentTime();
            var page = 1;
            while (true)
            {
                // Only the date part of each bound is sent, so the time and offset of fromDate and
                // toDate are dropped; the tax code is escaped, and the base URL loses any trailing
                // slash so the path joins with exactly one.
                var url = $"{baseUrl.TrimEnd('/')}/invoices?taxCode={Uri.EscapeDataString(taxCode)}" +
                          $"&fromDate={fromDate:yyyy-MM-dd}&toDate={toDate:yyyy-MM-dd}" +
                          $"&direction={invoiceDirection}&page={page}&pageSize={PageSize}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                }
                using var response = await client.SendAsync(request);
                // Any non-success status aborts the remaining pages; this method does not undo
                // rows upserted from earlier pages, and the log keeps the counts reached so far.
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"Misa trả về {(int)response.StatusCode} ({response.ReasonPhrase})");
                }

                var body = await response.Content.ReadAsStringAsync();
                // A literal null body or a missing data array both become an empty page, which
                // then ends the loop at the stop check.
                var pageData = JsonSerializer.Deserialize<MisaInvoicePage>(body, JsonOptions) ?? new MisaInvoicePage();
                var rows = pageData.Data ?? new List<MisaInvoiceRow>();
                // Rows with a blank number are skipped and counted in neither total, but they
                // still count toward rows.Count in the stop check.
                foreach (var row in rows.Where(r => !string.IsNullOrWhiteSpace(r.InvoiceNumber)))
                {
                    if (await UpsertAsync(row, invoiceDirection, syncTime, userId))
                    {
                        log.InsertedCount++;
                    }
                    else
                    {
                        log.UpdatedCount++;
                    }
                }

                // The last page is the one shorter than a full page, or the one reaching the total.
                if (rows.Count < PageSize || (pageData.Total > 0 && page * PageSize >= pageData.Total))
                {
                    // Example with PageSize 100: Total 250 stops after page 3, which returns 50
                    // rows; Total 200 stops after page 2 because 2 * 100 >= 200, saving an empty
                    // request; Total 0 means it was absent, so only a short page ends the loop.
                    break;
                }
                page++;
            }

            log.Status = StatusSuccess;
            result.Message = $"Đồng bộ xong: thêm {log.InsertedCount}, cập nhật {log.UpdatedCount} hóa đơn";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VAT invoice sync {From:yyyy-MM-dd}..{To:yyyy-MM-dd} (direction {Direction}) failed",
                fromDate, toDate, invoiceDirection);
            log.Status = StatusFailed;
            log.ErrorMessage = ex.Message;
            result.Result = Result.EXCEPTION;
            result.Message = "Lỗi đồng bộ hóa đơn: " + ex.Message;
        }

        // The log's SyncTime is the end of the run, and GetLastSyncInfo orders by it, so a long
        // run sorts by when it finished.
        log.SyncTime = DateTimeHelper.CurrentTime();
        await _logRepository.InsertAsync(log);
        return result;
    }

    public Task<BaseResult> SyncYesterdayInvoices() => SyncYesterday(1);

    public Task<BaseResult> SyncYesterdayPurchaseInvoices() => SyncYesterday(2);

    public async Task<VatInvoiceSyncInfo> GetLastSyncInfo()
    {
        // Takes the newest log of any direction and status; Id breaks ties between runs that share
        // a SyncTime.
        var last = await _logRepository.Query()
            .OrderByDescending(x => x.SyncTime)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync();
        if (last == null)
        {
            return new VatInvoiceSyncInfo { HasSyncHistory = false };
        }
        return new VatInvoiceSyncInfo
        {
            HasSyncHistory = true,
            LastSyncTime = last.SyncTime,
            SyncDateRange = $"{last.FromDate:dd/MM/yyyy} - {last.ToDate:dd/MM/yyyy}",
            Status = last.Status,
            InsertedCount = last.InsertedCount,
            UpdatedCount = last.UpdatedCount
        };
    }

    private Task<BaseResult> SyncYesterday(int invoiceDirection)
    {
        var yesterday = DateTimeHelper.CurrentTime().AddDays(-1);
        // Midnight of the previous day in the current offset; run at 14:30 on day D, from is D-1
        // 00:00 and to is D-1 23:59:59.9999999, so D-1 is sent as both dates.
        var from = new DateTimeOffset(yesterday.Year, yesterday.Month, yesterday.Day, 0, 0, 0, yesterday.Offset);
        var to = from.AddDays(1).AddTicks(-1);
        return SyncInvoicesFromAPI(from, to, "Auto", null, invoiceDirection);
    }

    /// <returns>true when the invoice was new.</returns>
    private async Task<bool> UpsertAsync(MisaInvoiceRow row, int invoiceDirection, DateTimeOffset syncTime, int? userId)
    {
        // Number and symbol are trimmed before matching and storing, so " 123 " and "123" are the
        // same invoice; template code and seller tax code are compared as received. The caller's
        // blank-number filter guarantees the number is not null here.
        var number = row.InvoiceNumber!.Trim();
        var symbol = row.InvoiceSymbol?.Trim();
        var existing = await _invoiceRepository.Query().FirstOrDefaultAsync(x =>
            x.InvoiceDirection == invoiceDirection &&
            x.InvoiceNumber == number &&
            x.InvoiceSymbol == symbol &&
            x.TemplateCode == row.TemplateCode &&
            x.SellerTaxCode == row.SellerTaxCode);

        // Key fields and creation data are set only for a new invoice; every field assigned below
        // is overwritten from the row on both insert and update, so a re-pull replaces earlier
        // values, nulls included.
        var invoice = existing ?? new VatInvoice
        {
            InvoiceDirection = invoiceDirection,
            InvoiceNumber = number,
            InvoiceSymbol = symbol,
            TemplateCode = row.TemplateCode,
            SellerTaxCode = row.SellerTaxCode,
            CreatedBy = userId ?? 0,
            CreatedTime = syncTime
        };
        invoice.IssueDate = row.IssueDate;
        invoice.SellerName = row.SellerName;
        invoice.BuyerTaxCode = row.BuyerTaxCode;
        invoice.BuyerName = row.BuyerName;
        invoice.Status = row.Status;
        invoice.InvoiceCheckResult = row.InvoiceCheckResult;
        invoice.AmountBeforeTax = row.AmountBeforeTax;
        invoice.TaxAmount = row.TaxAmount;
        invoice.TotalAmount = row.TotalAmount;
        invoice.Currency = row.Currency;
        invoice.Note = row.Note;
        invoice.SyncTime = syncTime;
        invoice.UpdatedBy = userId ?? 0;
        invoice.UpdatedTime = syncTime;

        if (existing == null)
        {
            await _invoiceRepository.InsertAsync(invoice);
            return true;
        }
        await _invoiceRepository.UpdateAsync(invoice);
        return false;
    }

    /// <summary>
    /// A missing Total deserializes as 0, which turns off the total-based stop in the paging loop.
    /// </summary>
    private sealed class MisaInvoicePage
    {
        public List<MisaInvoiceRow>? Data { get; set; }
        public int Total { get; set; }
    }

    /// <summary>
    /// Value-typed fields such as TemplateCode, Status and the amounts become 0 when absent, and a
    /// 0 TemplateCode then takes part in the upsert key.
    /// </summary>
    private sealed class MisaInvoiceRow
    {
        public string? InvoiceNumber { get; set; }
        public string? InvoiceSymbol { get; set; }
        public int TemplateCode { get; set; }
        public DateTimeOffset IssueDate { get; set; }
        public string? SellerTaxCode { get; set; }
        public string? SellerName { get; set; }
        public string? BuyerTaxCode { get; set; }
        public string? BuyerName { get; set; }
        public int Status { get; set; }
        public int InvoiceCheckResult { get; set; }
        public decimal AmountBeforeTax { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string? Currency { get; set; }
        public string? Note { get; set; }
    }
}

// Stand-in for the MISA e-invoice API as VatInvoiceSyncService calls it (GET {BaseUrl}/invoices):
// the invoices of a tax code between two dates, one a day, paged. Direction 1 lists the invoices the
// tax code issued (it is the seller), direction 2 those it received (it is the buyer); numbers and
// amounts follow from the date, so a second pull of the same days returns the same invoices.
using System.Globalization;

namespace OutsideServices;

public static class MisaInvoice
{
    public static void MapMisaInvoice(this WebApplication app)
    {
        app.MapGet("/misa/invoices", (HttpRequest request, string? taxCode, string? fromDate, string? toDate,
            int? direction, int? page, int? pageSize) =>
        {
            if (string.IsNullOrEmpty(Ids.Bearer(request)))
                return Results.Json(new { message = "Unauthorized" }, statusCode: 401);
            if (string.IsNullOrWhiteSpace(taxCode)
                || !DateOnly.TryParseExact(fromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
                || !DateOnly.TryParseExact(toDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to)
                || direction is not (1 or 2))
                return Results.Json(new { message = "taxCode, fromDate, toDate (yyyy-MM-dd) and direction (1, 2) are required" }, statusCode: 400);

            var days = Math.Max(0, to.DayNumber - from.DayNumber + 1);
            var size = Math.Clamp(pageSize ?? 100, 1, 1000);
            var skip = (Math.Max(page ?? 1, 1) - 1) * size;
            var partner = Ids.Digits(10, "misa-partner", taxCode);
            var data = Enumerable.Range(skip, Math.Max(0, Math.Min(size, days - skip))).Select(i =>
            {
                var day = from.AddDays(i);
                var amount = 1_000_000m + day.DayNumber % 97 * 10_000m;
                var sales = direction == 1;
                return new
                {
                    invoiceNumber = (direction.Value * 1_000_000 + day.DayNumber % 1_000_000).ToString("00000000"),
                    invoiceSymbol = "C" + day.ToString("yy", CultureInfo.InvariantCulture) + (sales ? "TAA" : "TBB"),
                    templateCode = 1,
                    issueDate = new DateTimeOffset(day.ToDateTime(new TimeOnly(9, 0)), TimeSpan.FromHours(7)),
                    sellerTaxCode = sales ? taxCode : partner,
                    sellerName = sales ? "Đơn vị " + taxCode : "Nhà cung cấp " + partner,
                    buyerTaxCode = sales ? partner : taxCode,
                    buyerName = sales ? "Khách hàng " + partner : "Đơn vị " + taxCode,
                    status = 1,
                    invoiceCheckResult = 1,
                    amountBeforeTax = amount,
                    taxAmount = amount * 0.1m,
                    totalAmount = amount * 1.1m,
                    currency = "VND",
                    note = $"Hóa đơn ngày {day:dd/MM/yyyy}"
                };
            }).ToList();
            return Results.Json(new { data, total = days });
        });
    }
}

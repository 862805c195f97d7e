/*
 * Feeds a plain-text repair invoice to the maintenance invoice reader and checks what it pulls
 * out: the amount and its kind, the issue and completion dates, and the plate compared with the
 * truck it is read for. Both tests read the same text and differ only in the truck's plate.
 */
using System.Text;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services.TextExtraction;
using Microsoft.Extensions.Options;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;

namespace Soldevel.BackEnd.Tests.HrTrucks;

/// <summary>Reading a repair invoice: the payment total wins over subtotal and tax, and a plate of another truck is flagged.</summary>
public class MaintenanceInvoiceReaderTests
{
    /// <summary>
    /// The subtotal 1,900,000 plus tax 190,000 gives the payment total 2,090,000. A reader that
    /// took the subtotal or the tax line instead would fail the amount check.
    /// </summary>
    private const string Invoice = """
        GARA Ô TÔ MINH PHÁT
        HOÁ ĐƠN SỬA CHỮA
        Ngày lập: 14/03/2026 10:30
        Biển số xe: 51F-123.45
        Thay dầu động cơ        2    450.000     900.000
        Cộng tiền hàng: 1.900.000
        Tiền thuế GTGT (10%): 190.000
        Tổng cộng tiền thanh toán: 2.090.000 đ
        Ngày hoàn thành: 15/03/2026
        """;

    /// <summary>
    /// Only the text extractor and its default settings are real; the other five dependencies are
    /// passed as null.
    /// </summary>
    private static MaintenanceInvoiceReaderService Reader() => new(
        null!, null!, null!, null!, null!,
        new DocumentTextExtractor(Options.Create(new TextExtractionSettings())),
        Options.Create(new TextExtractionSettings()));

    [Fact]
    public async Task The_payment_total_date_and_plate_are_read_from_the_text()
    {
        var result = await Reader().ReadBytesAsync(Encoding.UTF8.GetBytes(Invoice), "hoa-don.txt", "51F-12345");

        Assert.Equal(Result.Success, result.Result);
        Assert.Equal(2_090_000m, result.Amount);
        Assert.Equal("PaymentTotal", result.AmountKind);
        Assert.Equal(new DateTime(2026, 3, 14, 10, 30, 0), result.InvoiceDate);
        Assert.True(result.InvoiceDateHasTime);
        Assert.Equal(new DateTime(2026, 3, 15), result.CompletionDate);
        // The invoice's 51F-123.45 and the truck's 51F-12345 both become 51F12345 once the dash
        // and dot are dropped, so they match.
        Assert.Equal("51F12345", result.LicensePlate);
        Assert.True(result.PlateMatchesTruck);
    }

    [Fact]
    public async Task An_invoice_of_another_truck_is_flagged_first()
    {
        // 29C-678.90 differs from the plate on the invoice, so the mismatch warning must come
        // before any other warning.
        var result = await Reader().ReadBytesAsync(Encoding.UTF8.GetBytes(Invoice), "hoa-don.txt", "29C-678.90");

        Assert.False(result.PlateMatchesTruck);
        Assert.StartsWith("Hoá đơn này có vẻ của xe khác", result.Warnings[0]);
    }
}

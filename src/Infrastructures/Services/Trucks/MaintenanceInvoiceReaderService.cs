/*
 * Reads a maintenance invoice file and turns its text into prefilled amount, date and plate
 * fields. ReadAsync resolves a stored media link, checks the linked maintenance record against the
 * caller's agency scope, requires an invoice-type link, and loads the file bytes. ReadBytesAsync
 * takes bytes directly with none of those lookups. Both paths end in ExtractAsync, which runs the
 * text extractor, parses the text with VehicleInvoiceFieldParser, copies the fields across and
 * checks the plate against the truck. The checks here report problems by setting Result.Failed and
 * a message on the returned result instead of throwing.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.TextExtraction;
using Lada.Framework.Infrastructures.AppSettings;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.TextExtraction;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Doc hoa don sua xe: lay tep qua <see cref="IMediaFileReader"/>, trich chu va tach cac truong.
/// </summary>
public class MaintenanceInvoiceReaderService : IMaintenanceInvoiceReaderService
{
    /// <summary>
    /// The same message is used for a missing link, an out-of-scope record and missing media, so
    /// callers cannot tell these cases apart.
    /// </summary>
    private const string NotFoundMessage = "Không tìm thấy tệp hoá đơn trong phạm vi quản lý";

    /// <summary>So trang toi da doc tu mot chung tu.</summary>
    public const int MaxInvoicePages = 5;

    private readonly IRepository<TruckMaintenanceMedia> _mediaLinkRepository;
    private readonly IRepository<Media> _mediaRepository;
    private readonly IRepository<TruckMaintenance> _maintenanceRepository;
    private readonly IRepository<Truck> _truckRepository;
    private readonly IMediaFileReader _fileReader;
    private readonly IDocumentTextExtractor _extractor;
    /// <summary>
    /// The options value is taken once at construction and reused for every read.
    /// </summary>
    private readonly TextExtractionSettings _settings;

    public MaintenanceInvoiceReaderService(
        IRepository<TruckMaintenanceMedia> mediaLinkRepository,
        IRepository<Media> mediaRepository,
        IRepository<TruckMaintenance> maintenanceRepository,
        IRepository<Truck> truckRepository,
        IMediaFileReader fileReader,
        IDocumentTextExtractor extractor,
        IOptions<TextExtractionSettings> settings)
    {
        _mediaLinkRepository = mediaLinkRepository;
        _mediaRepository = mediaRepository;
        _maintenanceRepository = maintenanceRepository;
        _truckRepository = truckRepository;
        _fileReader = fileReader;
        _extractor = extractor;
        _settings = settings.Value;
    }

    public async Task<MaintenanceInvoiceReadResult> ReadAsync(int mediaLinkId, MaintenanceAgencyScope scope, CancellationToken cancellationToken = default)
    {
        // MediaLinkId is set before any check so that even failed results identify the link.
        var result = new MaintenanceInvoiceReadResult { MediaLinkId = mediaLinkId };

        var link = await _mediaLinkRepository.Query().FirstOrDefaultAsync(x => x.Id == mediaLinkId, cancellationToken);
        if (link == null)
        {
            return Fail(result, NotFoundMessage);
        }

        var maintenance = await MaintenanceScopeQuery.FindAsync(
            _maintenanceRepository, _truckRepository, link.TruckMaintenanceId, scope, cancellationToken);
        if (maintenance == null)
        {
            return Fail(result, NotFoundMessage);   // khong phan biet "khong co" va "khong duoc xem"
        }

        // The type check runs after the scope check, so a link outside the caller's scope gets the
        // not-found message, not this one.
        if (link.MediaType != TruckMaintenanceMediaType.InvoiceProof)
        {
            return Fail(result, "Chỉ đọc được tệp loại hoá đơn; ảnh hiện trạng không phải chứng từ.");
        }

        var media = await _mediaRepository.Query().FirstOrDefaultAsync(x => x.Id == link.MediaId, cancellationToken);
        if (media == null)
        {
            return Fail(result, NotFoundMessage);
        }

        // A null return is treated as unreadable, whatever the cause; the size cap comes from the
        // text-extraction settings.
        var bytes = await _fileReader.ReadAsync(media.SystemPath, _settings.MaxFileSizeBytes, cancellationToken);
        if (bytes == null)
        {
            return Fail(result, "Không đọc được tệp hoá đơn trên máy chủ — tệp có thể đã bị xoá, quá lớn, hoặc nằm ở máy chủ khác.");
        }

        // The caption is preferred; if it is blank, the name part of SystemPath is used, e.g.
        // "uploads/abc.pdf" gives "abc.pdf".
        var fileName = string.IsNullOrWhiteSpace(media.Caption) ? Path.GetFileName(media.SystemPath ?? string.Empty) : media.Caption!;
        return await ExtractAsync(result, bytes, fileName, maintenance.TruckLicensePlate, cancellationToken);
    }

    /// <summary>
    /// This path has no scope or media-type check and leaves MediaLinkId at its default; null or
    /// empty bytes fail before the extractor is called.
    /// </summary>
    public async Task<MaintenanceInvoiceReadResult> ReadBytesAsync(byte[] bytes, string fileName, string? truckLicensePlate, CancellationToken cancellationToken = default)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return Fail(new MaintenanceInvoiceReadResult(), "Tệp rỗng.");
        }

        return await ExtractAsync(new MaintenanceInvoiceReadResult(), bytes, fileName, truckLicensePlate, cancellationToken);
    }

    private async Task<MaintenanceInvoiceReadResult> ExtractAsync(
        MaintenanceInvoiceReadResult result,
        byte[] bytes,
        string fileName,
        string? truckLicensePlate,
        CancellationToken cancellationToken)
    {
        // These are set first so that failed extractions still return the file name and plate.
        result.FileName = fileName;
        result.TruckLicensePlate = truckLicensePlate;

        var extraction = await _extractor.ExtractAsync(bytes, result.FileName, new TextExtractionOptions { MaxPages = MaxInvoicePages }, cancellationToken);
        // Format, page count, timing and extractor warnings are copied before the success check,
        // so failed results still carry them.
        result.Format = extraction.Format.ToString();
        result.UsedOcr = extraction.UsedOcr;
        result.Pages = extraction.Pages.Count;
        result.ElapsedMs = (long)extraction.Elapsed.TotalMilliseconds;
        result.Warnings.AddRange(extraction.Warnings);

        if (extraction.Result != Result.Success)
        {
            return Fail(result, string.IsNullOrWhiteSpace(extraction.Message) ? "Không đọc được nội dung tệp." : extraction.Message);
        }

        // Having no text still counts as success, with a warning, so the caller can fall back to
        // manual entry instead of showing an error.
        if (!extraction.HasText)
        {
            result.Result = Result.Success;
            result.Warnings.Add("Không đọc được chữ nào từ tệp — hãy nhập tay.");
            return result;
        }

        var fields = VehicleInvoiceFieldParser.Parse(extraction.Text);
        Map(fields, result);

        // This warning is inserted at index 0 after Map has added the parser warnings.
        // ComparePlate also inserts at 0 later, so a plate-mismatch warning ends up first and this
        // one second.
        if (extraction.UsedOcr)
        {
            // Ket qua OCR tu anh chup khong dang tin — de nguoi dung kiem tay.
            result.Warnings.Insert(0, "Đọc bằng nhận dạng ký tự từ ảnh: ảnh chụp giấy bằng điện thoại thường không đọc được — kiểm kỹ từng số, sai thì nhập tay.");
        }

        ComparePlate(fields, truckLicensePlate, result);

        // This warning is appended at the end, after the parser and extractor warnings.
        if (!fields.HasAnyField)
        {
            result.Warnings.Add("Không nhận ra số tiền, ngày hay biển số trên chứng từ — hãy nhập tay.");
        }

        result.Result = Result.Success;
        return result;
    }

    /// <summary>
    /// Changes the given result in place and returns that same instance.
    /// </summary>
    private static MaintenanceInvoiceReadResult Fail(MaintenanceInvoiceReadResult result, string message)
    {
        result.Result = Result.Failed;
        result.Message = message;
        return result;
    }

    private static void Map(VehicleInvoiceFields fields, MaintenanceInvoiceReadResult result)
    {
        result.Amount = fields.TotalAmount;
        result.AmountText = fields.TotalAmountText;
        result.AmountLabel = fields.TotalAmountLabel;
        // The amount kind is reported only when an amount was parsed, so a kind never appears
        // without a number.
        result.AmountKind = fields.TotalAmount.HasValue ? fields.TotalAmountKind.ToString() : null;
        result.AmountLines = fields.AmountLines
            .Select(l => new MaintenanceInvoiceAmountLine { Kind = l.Kind.ToString(), Label = l.Label, Value = l.Value, ValueText = l.ValueText })
            .ToList();

        result.InvoiceDate = fields.InvoiceDate;
        result.InvoiceDateText = fields.InvoiceDateText;
        result.InvoiceDateLabel = fields.InvoiceDateLabel;
        result.InvoiceDateHasTime = fields.InvoiceDateHasTime;

        result.CompletionDate = fields.CompletionDate;
        result.CompletionDateText = fields.CompletionDateText;
        result.CompletionDateLabel = fields.CompletionDateLabel;
        result.CompletionDateHasTime = fields.CompletionDateHasTime;

        result.LicensePlate = fields.LicensePlate;
        result.LicensePlateText = fields.LicensePlateText;
        result.LicensePlates = fields.LicensePlates.ToList();

        result.Warnings.AddRange(fields.Warnings);
    }

    /// <summary>Canh bao khi hoa don co ve cua xe khac.</summary>
    private static void ComparePlate(VehicleInvoiceFields fields, string? truckLicensePlate, MaintenanceInvoiceReadResult result)
    {
        // With no plate on the invoice, or no usable truck plate, PlateMatchesTruck is left unset
        // rather than false.
        if (fields.LicensePlate == null)
        {
            return;
        }

        var own = VehicleInvoiceFieldParser.NormalizePlate(truckLicensePlate);
        if (own == null)
        {
            return;
        }

        // Any plate found on the document counts as a match, not only the main LicensePlate; the
        // Contains test is exact, so it depends on the list using the form NormalizePlate returns.
        var matches = fields.LicensePlates.Contains(own);
        result.PlateMatchesTruck = matches;
        if (!matches)
        {
            // The message shows the plate text as read and the truck plate as stored, not their
            // normalized forms.
            result.Warnings.Insert(0, $"Hoá đơn này có vẻ của xe khác: chứng từ ghi biển {fields.LicensePlateText}, bản ghi đang gắn xe {truckLicensePlate}.");
        }
    }
}

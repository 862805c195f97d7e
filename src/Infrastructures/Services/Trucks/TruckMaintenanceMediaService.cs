/*
 * Lists, uploads and soft-deletes attachments of a truck maintenance record. Each attachment is a
 * Media row plus a TruckMaintenanceMedia link row that carries the attachment type and display
 * order. Every public method first resolves the maintenance through GetMaintenanceInScopeAsync, so
 * a record outside the caller's scope gives an empty list or a failed result. Upload classifies
 * each file by its leading bytes: PDFs go through ProcessPdfAsync to the document service and
 * other files go to the image service. It then inserts Media and link rows with increasing display
 * order. Upload and Delete also keep the maintenance's HasInvoice flag in step with its invoice
 * attachments.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Results.Media;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    /// <summary>
    /// Tệp đính kèm của một hoạt động bảo dưỡng — hoá đơn PDF, ảnh hiện trạng xe.
    /// Mỗi tệp là một dòng <see cref="TruckMaintenanceMedia"/> trỏ tới một dòng <see cref="Media"/>; hoá đơn PDF đi qua
    /// tầng tài liệu dùng chung (<see cref="IDocumentService"/>), ảnh đi qua tầng ảnh (<see cref="IUnifiedMediaService"/>).
    /// </summary>
    public class TruckMaintenanceMediaService : ITruckMaintenanceMediaService
    {
        /// <summary>
        /// Used by Upload for a missing or out-of-scope maintenance; Delete uses its own message
        /// for both of its failure cases.
        /// </summary>
        private const string NotFoundMessage = "Không tìm thấy hoạt động bảo dưỡng trong phạm vi quản lý";
        /// <summary>
        /// The four ASCII bytes a PDF begins with; IsPdfContentAsync compares the file's first
        /// bytes against this array.
        /// </summary>
        private static readonly byte[] PdfSignature = "%PDF"u8.ToArray();
        /// <summary>
        /// Compared case-insensitively everywhere, so ".PDF" and ".Pdf" also match.
        /// </summary>
        private const string PdfExtension = ".pdf";
        /// <summary>Giới hạn dung lượng hoá đơn PDF. Ảnh không bị chặn dung lượng ở đây.</summary>
        public const long MaxPdfBytes = 10L * 1024 * 1024;

        /// <summary>
        /// Link rows; GetByMaintenance joins them to _mediaRepository on MediaId.
        /// </summary>
        private readonly IRepository<TruckMaintenanceMedia> _mediaLinkRepository;
        private readonly IRepository<Media> _mediaRepository;
        private readonly IRepository<TruckMaintenance> _maintenanceRepository;
        /// <summary>
        /// Passed together with _maintenanceRepository to MaintenanceScopeQuery.FindAsync for the
        /// scope check.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Trucks.Truck> _truckRepository;
        private readonly IUnifiedMediaService _unifiedMediaService;
        private readonly IDocumentService _documentService;

        public TruckMaintenanceMediaService(
            IRepository<TruckMaintenanceMedia> mediaLinkRepository,
            IRepository<Media> mediaRepository,
            IRepository<TruckMaintenance> maintenanceRepository,
            IRepository<Lada.Framework.Data.Domains.Trucks.Truck> truckRepository,
            IUnifiedMediaService unifiedMediaService,
            IDocumentService documentService)
        {
            _mediaLinkRepository = mediaLinkRepository;
            _mediaRepository = mediaRepository;
            _maintenanceRepository = maintenanceRepository;
            _truckRepository = truckRepository;
            _unifiedMediaService = unifiedMediaService;
            _documentService = documentService;
        }

        /// <summary>
        /// Returns an empty list, not an error, when the maintenance is not in scope, so a caller
        /// sees the same result as for a record with no attachments.
        /// </summary>
        public async Task<List<TruckMaintenanceMediaItem>> GetByMaintenance(int maintenanceId, MaintenanceAgencyScope scope)
        {
            var maintenance = await GetMaintenanceInScopeAsync(maintenanceId, scope);
            if (maintenance == null) return new List<TruckMaintenanceMediaItem>();

            // Inner join, so a link whose Media row is not found is left out; ordering by
            // DisplayOrder then Id keeps rows with equal order in a fixed sequence.
            var rows = await _mediaLinkRepository.Query()
                .Join(_mediaRepository.Query(), link => link.MediaId, media => media.Id,
                      (link, media) => new { link, media })
                .Where(x => x.link.TruckMaintenanceId == maintenanceId)
                .OrderBy(x => x.link.DisplayOrder).ThenBy(x => x.link.Id)
                .Select(x => new { x.link, x.media.SystemPath, x.media.Caption })
                .ToListAsync();

            var items = new List<TruckMaintenanceMediaItem>();
            foreach (var row in rows)
            {
                // Here PDF is decided by the stored path's extension, not by content;
                // ProcessPdfAsync always stores PDFs under a generated ".pdf" name, and Upload
                // refuses non-PDF content named ".pdf".
                bool isPdf = row.SystemPath != null
                    && row.SystemPath.EndsWith(PdfExtension, StringComparison.OrdinalIgnoreCase);
                // Each URL lookup is awaited in turn, one per row; image rows get an empty
                // FileName.
                items.Add(new TruckMaintenanceMediaItem
                {
                    Id = row.link.Id,
                    TruckMaintenanceId = row.link.TruckMaintenanceId,
                    MediaId = row.link.MediaId,
                    MediaType = row.link.MediaType,
                    DisplayOrder = row.link.DisplayOrder,
                    IsPdf = isPdf,
                    FileName = isPdf ? PdfDisplayName(row.Caption, row.SystemPath) : string.Empty,
                    MediaUrl = await _unifiedMediaService.GetUrlBySystemPathAsync(row.SystemPath)
                });
            }
            return items;
        }

        /// <summary>
        /// Each file is checked and stored on its own, and per-file errors are collected as "name:
        /// reason". The call fails only when no file was saved. For example, with three files where
        /// one is a PDF sent as a non-invoice type, the result is success with two saved and one
        /// error listed.
        /// </summary>
        public async Task<BaseResult> Upload(int maintenanceId, List<IFormFile> files, TruckMaintenanceMediaType mediaType,
            MaintenanceAgencyScope scope, int userId, string userName)
        {
            var result = new BaseResult();
            // Fails on a null or empty list, or a list whose entries are all null or zero-length;
            // a mixed list passes and the loop skips the empty entries.
            if (files == null || files.Count == 0 || files.All(f => f == null || f.Length == 0))
            {
                result.Result = Result.Failed;
                result.Message = "Chưa chọn tệp nào để tải lên";
                return result;
            }
            // Rejects integers cast to the enum that match no named member.
            if (!Enum.IsDefined(typeof(TruckMaintenanceMediaType), mediaType))
            {
                result.Result = Result.Failed;
                result.Message = "Loại tệp không hợp lệ";
                return result;
            }

            var maintenance = await GetMaintenanceInScopeAsync(maintenanceId, scope);
            if (maintenance == null)
            {
                result.Result = Result.Failed;
                result.Message = NotFoundMessage;
                return result;
            }

            // Takes the highest existing order, or 0 when there are no links; projecting to int?
            // makes MaxAsync return null on an empty set instead of throwing. If the max is 3,
            // three saved files get 4, 5 and 6.
            var nextOrder = await _mediaLinkRepository.Query()
                .Where(x => x.TruckMaintenanceId == maintenanceId).Select(x => (int?)x.DisplayOrder)
                .MaxAsync() ?? 0;

            int saved = 0;
            var errors = new List<string>();
            // Used as alt text for every file and as the caption for images; PDFs instead keep
            // their cleaned original name as caption, which PdfDisplayName later shows.
            var defaultCaption = $"Bảo dưỡng xe - {mediaType.GetDescription()}";

            foreach (var file in files.Where(f => f != null && f.Length > 0))
            {
                // Cleaned once and used in error messages and PDF captions, so path segments and
                // control characters from the client do not appear there.
                var displayName = SafeDisplayName(file.FileName);

                // Nội dung quyết định: có chữ ký %PDF thì loại là PDF, không thì là ảnh —
                // bất chấp tên tệp / Content-Type do client gán.
                bool isPdf = await IsPdfContentAsync(file);
                // Taken from the raw file name and used by both branches: PDF content must have
                // this extension, non-PDF content must not.
                bool hasPdfExtension = PdfExtension.Equals(Path.GetExtension(file.FileName), StringComparison.OrdinalIgnoreCase);

                string systemPath;
                string caption;
                if (isPdf)
                {
                    // Rules are checked before any copy, so a rejected PDF is never stored.
                    var pdfProblem = ValidatePdfRules(file, mediaType, hasPdfExtension);
                    if (pdfProblem != null)
                    {
                        errors.Add($"{displayName}: {pdfProblem}");
                        continue;
                    }

                    // Only this PDF branch reaches the document service; its SystemPath becomes
                    // the Media path.
                    var routed = await ProcessPdfAsync(file, maintenanceId);
                    if (routed.Result != Result.Successed)
                    {
                        errors.Add($"{displayName}: {SafeFailureMessage(routed.Result, routed.Message, "không lưu được tệp PDF")}");
                        continue;
                    }
                    systemPath = routed.SystemPath;
                    caption = displayName;
                }
                else
                {
                    // Keeps non-PDF content with a .pdf name out of the image pipeline, where
                    // GetByMaintenance's extension check would later list it as a PDF.
                    if (hasPdfExtension)
                    {
                        errors.Add($"{displayName}: tệp mang đuôi .pdf nhưng nội dung không phải PDF");
                        continue;
                    }

                    var processed = await _unifiedMediaService.ProcessImageAsync(file, ImageType.Media);
                    if (processed.Result != Result.Successed)
                    {
                        errors.Add($"{displayName}: {SafeFailureMessage(processed.Result, processed.Message, "không lưu được tệp")}");
                        continue;
                    }
                    systemPath = processed.SystemPath;
                    caption = defaultCaption;
                }

                // nextOrder is incremented only for files that reach this point, so skipped files
                // leave no gap; the Media row and the link share the same order value.
                var media = new Media
                {
                    Id = Guid.NewGuid(),
                    SystemPath = systemPath,
                    AltText = defaultCaption,
                    Caption = caption,
                    DisplayOrder = ++nextOrder,
                    IsDeleted = false
                }.UpdateCommonGuid(userId, userName);
                await _mediaRepository.InsertAsync(media);

                // Points at the Media row just inserted through its generated Guid.
                var link = new TruckMaintenanceMedia
                {
                    TruckMaintenanceId = maintenanceId,
                    MediaId = media.Id,
                    MediaType = mediaType,
                    DisplayOrder = nextOrder,
                    IsDeleted = false
                }.UpdateCommonInt(userId, userName);
                await _mediaLinkRepository.InsertAsync(link);
                saved++;
            }

            // Only raises the flag, and only when at least one file of the Invoice type was saved;
            // a flag already set skips the update.
            if (saved > 0 && mediaType == TruckMaintenanceMediaType.Invoice && !maintenance.HasInvoice)
            {
                maintenance.HasInvoice = true;
                maintenance = maintenance.UpdateCommonInt(userId, userName);
                await _maintenanceRepository.UpdateAsync(maintenance);
            }

            // With nothing saved, the failure message joins every per-file reason.
            if (saved == 0)
            {
                result.Result = Result.Failed;
                result.Message = "Không tải được tệp nào: " + string.Join("; ", errors);
                return result;
            }

            result.Result = Result.Successed;
            result.Message = errors.Count == 0
                ? $"Đã tải lên {saved} tệp"
                : $"Đã tải lên {saved} tệp, lỗi: {string.Join("; ", errors)}";
            return result;
        }

        /// <summary>
        /// Looks up the link by id first, then checks that its maintenance is in scope; both
        /// failures return the same message.
        /// </summary>
        public async Task<BaseResult> Delete(int id, MaintenanceAgencyScope scope, int userId, string userName)
        {
            var result = new BaseResult();
            var link = await _mediaLinkRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (link == null)
            {
                result.Result = Result.Failed;
                result.Message = "Không tìm thấy tệp đính kèm";
                return result;
            }

            var maintenance = await GetMaintenanceInScopeAsync(link.TruckMaintenanceId, scope);
            if (maintenance == null)
            {
                result.Result = Result.Failed;
                result.Message = "Không tìm thấy tệp đính kèm";
                return result;
            }

            // Soft-delete chỉ dòng liên kết; Media gốc giữ nguyên.
            link.IsDeleted = true;
            link = link.UpdateCommonInt(userId, userName);
            // The Media row is untouched, so the same media id stays in place.
            await _mediaLinkRepository.UpdateAsync(link);

            // Cờ HasInvoice (khi không có InvoiceUrl) chỉ hạ khi không còn hoá đơn đính kèm nào.
            if (link.MediaType == TruckMaintenanceMediaType.Invoice && maintenance.HasInvoice && string.IsNullOrWhiteSpace(maintenance.InvoiceUrl))
            {
                // Excludes this link by Id so the row just marked deleted is not counted as a
                // remaining invoice.
                var anyInvoiceLeft = await _mediaLinkRepository.Query().AnyAsync(x =>
                    x.TruckMaintenanceId == maintenance.Id && x.Id != link.Id && x.MediaType == TruckMaintenanceMediaType.Invoice);
                if (!anyInvoiceLeft)
                {
                    maintenance.HasInvoice = false;
                    maintenance = maintenance.UpdateCommonInt(userId, userName);
                    await _maintenanceRepository.UpdateAsync(maintenance);
                }
            }

            result.Result = Result.Successed;
            return result;
        }

        /// <summary>
        /// Chép tệp sang bộ đệm với tên mới và lưu qua tầng tài liệu dùng chung (<see cref="IDocumentService"/>).
        /// </summary>
        private async Task<DocumentProcessResult> ProcessPdfAsync(IFormFile file, int maintenanceId)
        {
            // The whole upload is copied into memory; the buffer is disposed when the method
            // returns, after the document service call has completed.
            using var buffer = new MemoryStream();
            await using (var source = file.OpenReadStream())
            {
                await source.CopyToAsync(buffer);
            }
            // Rewinds after the copy, which leaves the position at the end; without this the
            // FormFile would read no bytes.
            buffer.Position = 0;

            // Built from the maintenance id and a Guid in "N" format (32 hex digits, no dashes);
            // the client's name is not used, so the stored name always ends in ".pdf".
            var fileName = $"hoa-don-bao-duong-{maintenanceId}-{Guid.NewGuid():N}{PdfExtension}";
            var transferFile = new FormFile(buffer, 0, buffer.Length, file.Name, fileName)
            {
                Headers = new HeaderDictionary(),
                ContentType = "application/pdf"
            };
            // The document type and format are fixed values passed for every invoice PDF.
            var processed = await _documentService.ProcessDocumentAsync(transferFile, DocumentType.SignedPhysicalContract, DocumentFormat.Unknown);
            return processed;
        }

        /// <summary>
        /// Nội dung là PDF khi mở đầu bằng chữ ký <c>%PDF</c> — không tin vào tên tệp / Content-Type do client gán.
        /// Chỉ đọc phần đầu tệp; tệp ngắn hơn chữ ký hoặc lỗi khi đọc được coi là không phải PDF.
        /// </summary>
        private static async Task<bool> IsPdfContentAsync(IFormFile file)
        {
            // Files shorter than four bytes are rejected without opening a stream.
            if (file.Length < PdfSignature.Length) return false;
            try
            {
                var header = new byte[PdfSignature.Length];
                await using var stream = file.OpenReadStream();
                // ReadAtLeastAsync keeps reading until four bytes arrive or the stream ends; with
                // throwOnEndOfStream false, a short read returns its count instead of throwing.
                var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false);
                return read == header.Length && header.AsSpan().SequenceEqual(PdfSignature);
            }
            catch
            {
                // Any read error counts as not PDF, so the file goes down the image path.
                return false;
            }
        }

        /// <summary>Luật áp cho nội dung PDF: chỉ loại Invoice + đúng đuôi <c>.pdf</c> + ≤10 MB.</summary>
        private static string? ValidatePdfRules(IFormFile file, TruckMaintenanceMediaType mediaType, bool hasPdfExtension)
        {
            // The order of checks decides the message: a PDF sent as a non-invoice type is
            // reported for its type even if it is also too large.
            if (mediaType != TruckMaintenanceMediaType.Invoice) return "tệp PDF chỉ nhận cho hoá đơn, ảnh hiện trạng phải là tệp ảnh";
            if (!hasPdfExtension) return "nội dung là PDF nhưng tên tệp không có đuôi .pdf";
            // The message shows 10485760 / 1024 / 1024 = 10; a file of exactly 10485760 bytes is
            // allowed.
            if (file.Length > MaxPdfBytes) return $"tệp PDF vượt quá {MaxPdfBytes / 1024 / 1024} MB";
            return null;
        }

        /// <summary>Tên hiển thị an toàn: chỉ lấy tên tệp (bỏ mọi phân đoạn đường dẫn), bỏ ký tự điều khiển.</summary>
        private static string SafeDisplayName(string? fileName)
        {
            // Keeps only the last path segment, e.g. "../x/a.pdf" gives "a.pdf"; a null name
            // becomes empty.
            var name = Path.GetFileName(fileName ?? string.Empty);
            // Removes control characters and Unicode format characters such as zero-width or
            // direction marks, then trims.
            var clean = new string(name.Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).ToArray()).Trim();
            if (clean.Length == 0) return "tệp không tên";
            // Cut to at most 200 characters.
            return clean.Length > 200 ? clean.Substring(0, 200) : clean;
        }

        /// <summary>
        /// Prefers the stored caption, which for uploaded PDFs is the cleaned original name, when
        /// it ends in ".pdf". Otherwise it falls back to the last segment of the stored path, which
        /// is the generated name. Comparing with the placeholder string sends an empty caption to
        /// the fallback.
        /// </summary>
        private static string PdfDisplayName(string? caption, string? systemPath)
        {
            var fromCaption = SafeDisplayName(caption);
            if (fromCaption != "tệp không tên" && fromCaption.EndsWith(PdfExtension, StringComparison.OrdinalIgnoreCase)) return fromCaption;
            return SafeDisplayName(systemPath);
        }

        /// <summary>Dùng thông điệp lỗi chỉ khi kết quả là Failed và thông điệp có nội dung; ngược lại dùng thông điệp mặc định.</summary>
        private static string SafeFailureMessage(Result result, string? message, string fallback)
            => result != Result.Failed || string.IsNullOrWhiteSpace(message) ? fallback : message;

        /// <summary>Phạm vi đại lý cho yêu cầu HTTP — chặn IDOR khi tải lên / liệt kê tệp.</summary>
        private async Task<TruckMaintenance?> GetMaintenanceInScopeAsync(int maintenanceId, MaintenanceAgencyScope scope)
        {
            // Returns null when the lookup finds no row, which every caller treats as not found.
            var row = await MaintenanceScopeQuery.FindAsync(_maintenanceRepository, _truckRepository, maintenanceId, scope);
            return row?.Maintenance;
        }
    }
}

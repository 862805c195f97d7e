/*
 * Manages error reports: filtered, paged searches for admins and for a single reporter, creation
 * with optional uploaded images, detail lookup, status changes that notify the reporter, deletion
 * of a report with its media, and a list filtered by status. Search and SearchMine both go through
 * SearchInternal, which narrows one query by owner and by dynamic filter fields before handing it
 * and the sort to ToSmartTableResultAsync. Every read path maps entities through ToItem, which
 * asks the media service for each image's URL. Apart from the two searches, each public method
 * catches exceptions and returns them as Result.Error carrying the exception message instead of
 * throwing. Create inserts the report before its images so the media rows can reference its Id,
 * and removes the report and stored files again if image handling fails.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.ErrorReports;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ErrorReports;
using Soldevel.BackEnd.Infrastructures.DTO.Results.ErrorReports;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Lada.Framework.Data.Domains.ErrorReports;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.ErrorReports
{
    /// <summary>
    /// Implements service for quản lý báo lỗi
    /// </summary>
    public class ErrorReportService : IErrorReportService
    {
        /// <summary>
        /// Mã loại thông báo khi trạng thái báo lỗi thay đổi.
        /// </summary>
        private const string StatusChangedNotification = "ERROR_REPORT_STATUS_CHANGED";

        /// <summary>
        /// Gets or sets the _error report repository
        /// </summary>
        private readonly IRepository<ErrorReport> _errorReportRepository;
        /// <summary>
        /// Media rows hold one stored image each; Create bulk-inserts them and Delete loads and
        /// deletes them by ErrorReportId.
        /// </summary>
        private readonly IRepository<ErrorReportMedia> _errorReportMediaRepository;
        /// <summary>
        /// Turns uploads into stored files in Create and maps a stored SystemPath back to a URL
        /// when items are built.
        /// </summary>
        private readonly IUnifiedMediaService _mediaService;
        /// <summary>
        /// Used only by NotifyReporterAsync, after a status change.
        /// </summary>
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Used only to record notification failures, which are not passed back to the caller.
        /// </summary>
        private readonly ILogger<ErrorReportService> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorReportService"/> class
        /// </summary>
        /// <param name="errorReportRepository">The error report repository</param>
        public ErrorReportService(
            IRepository<ErrorReport> errorReportRepository,
            IRepository<ErrorReportMedia> errorReportMediaRepository,
            IUnifiedMediaService mediaService,
            INotificationService notificationService,
            ILogger<ErrorReportService> logger)
        {
            _errorReportRepository = errorReportRepository;
            _errorReportMediaRepository = errorReportMediaRepository;
            _mediaService = mediaService;
            _notificationService = notificationService;
            _logger = logger;
        }

        /// <summary>
        /// Query error reports based on the provided parameters.
        /// </summary>
        /// <param name="param">The query parameters including filters, sorting, and pagination.</param>
        /// <returns>Query result containing the list of error reports.</returns>
        public async Task<SmartTableResult<ErrorReportItem>> Search(SmartTableParam param)
        {
            // A null owner adds no ownership filter, so every report can match.
            return await SearchInternal(param, null);
        }

        /// <summary>
        /// Query error reports của một user cụ thể.
        /// Đây là phần "Báo lỗi của tôi" ngoài admin ra.
        /// </summary>
        public async Task<SmartTableResult<ErrorReportItem>> SearchMine(SmartTableParam param, int userId)
        {
            // The user id restricts results to rows whose ReportedByUserId equals it; other
            // filters and the sort behave as in Search.
            return await SearchInternal(param, ownerUserId: userId);
        }

        /// <summary>
        /// Each filter is a further chained Where, so all supplied conditions must hold together.
        /// Filter values are read through dynamic, so their types are checked only when they are
        /// used; a Status that cannot convert to int throws here instead of being ignored.
        /// </summary>
        private async Task<SmartTableResult<ErrorReportItem>> SearchInternal(
            SmartTableParam param,
            int? ownerUserId)
        {
            var query = _errorReportRepository.Query();

            // user chỉ được thấy báo lỗi do chính họ tạo
            if (ownerUserId.HasValue)
            {
                query = query.Where(er => er.ReportedByUserId == ownerUserId.Value);
            }

            // Without a predicate object only the owner filter and the default sort apply.
            if (param.Search?.PredicateObject != null)
            {
                dynamic searchObj = param.Search.PredicateObject;

                // Search by keyword
                if (searchObj.Keyword != null)
                {
                    string keyword = searchObj.Keyword;
                    // The keyword is trimmed and lowercased and each column is lowercased too, so
                    // "  Login " matches "login page". A keyword of only spaces becomes empty and
                    // adds no filter.
                    keyword = keyword.Trim().ToLower();
                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        query = query.Where(er => er.Url.ToLower().Contains(keyword) ||
                                                 er.ErrorDescription.ToLower().Contains(keyword) ||
                                                 er.ReporterName.ToLower().Contains(keyword) ||
                                                 er.ReporterEmail.ToLower().Contains(keyword));
                    }
                }

                // Search by status
                if (searchObj.Status != null)
                {
                    // The integer is cast straight to the enum without checking that it is a
                    // defined member, so an unknown number simply matches reports stored with that
                    // value.
                    int statusValue = searchObj.Status;
                    var status = (ErrorReportStatus)statusValue;
                    query = query.Where(er => er.Status == status);
                }

                // Search by date range
                if (searchObj.CreatedStart != null && searchObj.CreatedEnd != null)
                {
                    DateTimeOffset startDate = searchObj.CreatedStart;
                    DateTimeOffset endDate = searchObj.CreatedEnd;

                    // Each bound is converted to local time and widened to a whole day, so sending
                    // the same day as start and end returns everything created on that day.
                    var startParam = DateTimeHelper.StartOfDay(startDate.ToLocalTime());
                    var endParam = DateTimeHelper.EndOfDay(endDate.ToLocalTime());

                    query = query.Where(er => er.CreatedTime >= startParam && er.CreatedTime <= endParam);
                }
            }

            // Mặc định sắp theo ngày tạo giảm dần nếu client không gửi sort
            if (param.Sort == null || string.IsNullOrWhiteSpace(param.Sort.Predicate))
            {
                // The default is written into the caller's param object, so it is still set there
                // after the call returns.
                param.Sort = new Sort
                {
                    Predicate = "CreatedTime",
                    Reverse = true
                };
            }

            // Media rows are included so ToItem can fill MediaItems; param, with any default sort
            // set above, is passed on together with ToItem as the mapping.
            return await query.Include(er => er.ErrorReportMedias)
                              .ToSmartTableResultAsync(param, v => ToItem(v));
        }

        /// <summary>
        /// Convert ErrorReport entity sang Item.
        /// Dùng chung cho cả search và detail.
        /// </summary>
        private ErrorReportItem ToItem(ErrorReport er) => new ErrorReportItem
        {
            Id = er.Id,
            Url = er.Url,
            ErrorDescription = er.ErrorDescription,
            Status = er.Status,
            StatusDisplay = er.Status.GetDescription(),
            AdminNote = er.AdminNote,
            ReportedByUserId = er.ReportedByUserId,
            ReporterName = er.ReporterName,
            ReporterEmail = er.ReporterEmail,
            ReporterPhone = er.ReporterPhone,
            BrowserInfo = er.BrowserInfo,
            DeviceInfo = er.DeviceInfo,

            CreatedTime = er.CreatedTime.GetValueOrDefault(),
            UpdatedTime = er.UpdatedTime,
            CreatedBy = er.CreatedBy,
            CreatedByUserName = er.CreatedByUserName,
            UpdatedBy = er.UpdatedBy,
            UpdatedByUserName = er.UpdatedByUserName,

            MediaItems = er.ErrorReportMedias?.Select(erm => new ErrorReportMediaItem
            {
                Id = erm.Id,
                ErrorReportId = erm.ErrorReportId,
                ImageUrl = GetImageUrlSync(erm.SystemPath),
                OriginalFileName = erm.OriginalFileName,
                FileSize = erm.FileSize,
                FileSizeDisplay = FormatFileSize(erm.FileSize),
                ContentType = erm.ContentType,
                Description = erm.Description,
                DisplayOrder = erm.DisplayOrder,
                CreatedTime = erm.CreatedTime.GetValueOrDefault(),
                UpdatedTime = erm.UpdatedTime
            }).OrderBy(m => m.DisplayOrder).ToList() ?? new List<ErrorReportMediaItem>()
        };

        /// <summary>
        /// Get image URL from server path
        /// </summary>
        /// <param name="systemPath">Server path</param>
        /// <returns>Image URL</returns>
        private async Task<string> GetImageUrlAsync(string systemPath)
        {
            // A null or empty path gives an empty URL without calling the media service.
            if (string.IsNullOrEmpty(systemPath))
                return string.Empty;

            try
            {
                return await _mediaService.GetUrlBySystemPathAsync(systemPath);
            }
            catch
            {
                // Any failure falls back to the stored path with backslashes turned into slashes,
                // for example "a\b.png" becomes "a/b.png".
                return systemPath.Replace("\\", "/");
            }
        }

        /// <summary>
        /// Format file size to display format
        /// </summary>
        /// <param name="bytes">File size in bytes</param>
        /// <returns>Formatted file size</returns>
        private string FormatFileSize(long bytes)
        {
            // Divides by 1024 until the value is under 1024 or GB is reached, then prints at most
            // two decimals with trailing zeros dropped: 500 gives "500 B", 1536 gives "1.5 KB",
            // and 2048 GB stays "2048 GB" because nothing larger than GB is listed.
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Same result as GetImageUrlAsync, but synchronous so it can be called from ToItem's
        /// Select projection.
        /// </summary>
        private string GetImageUrlSync(string systemPath)
        {
            if (string.IsNullOrEmpty(systemPath))
                return string.Empty;

            try
            {
                // Waits for the URL before returning; this runs once for each media item of every
                // report mapped.
                return _mediaService.GetUrlBySystemPathAsync(systemPath).GetAwaiter().GetResult();
            }
            catch
            {
                return systemPath.Replace("\\", "/");
            }
        }

        /// <summary>
        /// Create a new error report
        /// </summary>
        /// <param name="model">The error report create model</param>
        /// <param name="currentUser">Current logged-in user.</param>
        /// <returns>Result indicating success or failure</returns>
        public async Task<ErrorReportResult> Create(ErrorReportModel model, CurrentUser currentUser)
        {
            var result = new ErrorReportResult();
            // One timestamp is shared by the report and all of its media rows, so their created
            // and updated times match.
            var currentTime = DateTimeHelper.CurrentTime();

            try
            {
                // Null text fields from the model are stored as empty strings, status always
                // starts as Pending, and the reporter and audit fields all come from currentUser.
                var errorReport = new ErrorReport
                {
                    Url = model.Url ?? string.Empty,
                    ErrorDescription = model.ErrorDescription ?? string.Empty,
                    Status = ErrorReportStatus.Pending,
                    ReporterName = model.ReporterName ?? string.Empty,
                    ReporterEmail = model.ReporterEmail ?? string.Empty,
                    ReporterPhone = model.ReporterPhone ?? string.Empty,
                    BrowserInfo = model.BrowserInfo ?? string.Empty,
                    DeviceInfo = model.DeviceInfo ?? string.Empty,

                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,

                    ReportedByUserId = currentUser.UserId,

                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };

                // The report is saved first because every media row below takes errorReport.Id as
                // its ErrorReportId.
                await _errorReportRepository.InsertAsync(errorReport);

                // Collects the paths of stored files so the catch block below can remove them if a
                // later image fails.
                var processedPaths = new List<string>();
                try
                {
                    if (model.Images != null && model.Images.Any())
                    {
                        var mediaItems = new List<ErrorReportMedia>();
                        // The order starts at 1 and rises only for images actually processed, so
                        // skipped files leave no gaps: uploads of 10, 0 and 20 bytes get orders 1
                        // and 2.
                        var displayOrder = 1;

                        foreach (var image in model.Images)
                        {
                            // Empty uploads are skipped rather than treated as errors.
                            if (image.Length <= 0) continue;

                            // Each image is processed before any media row is saved. If one throws,
                            // the report row and the files already processed are removed.
                            var res = await _mediaService.ProcessImageAsync(image, ImageType.ErrorReport);
                            // The path is recorded as soon as the file is stored, before the row
                            // exists, so cleanup covers files whose rows were never saved.
                            processedPaths.Add(res.SystemPath);
                            // FileSize takes the size reported by the media service and falls back
                            // to the upload's length when that is zero or less.
                            var mediaEntity = new ErrorReportMedia
                            {
                                ErrorReportId = errorReport.Id,
                                SystemPath = res.SystemPath,
                                OriginalFileName = image.FileName,
                                FileSize = res.FileSize > 0 ? res.FileSize : image.Length,
                                ContentType = image.ContentType,
                                DisplayOrder = displayOrder++,
                                CreatedTime = currentTime,
                                UpdatedTime = currentTime,
                                CreatedBy = currentUser.UserId,
                                CreatedByUserName = currentUser.UserName,
                                UpdatedBy = currentUser.UserId,
                                UpdatedByUserName = currentUser.UserName
                            };
                            mediaItems.Add(mediaEntity);
                        }

                        // If every upload was empty, no insert is made and the report stays
                        // without media.
                        if (mediaItems.Any())
                        {
                            // All media rows go in one insert, only after every image has been
                            // processed.
                            await _errorReportMediaRepository.InsertAsync(mediaItems);
                        }
                    }
                }
                catch
                {
                    // Undo step: removes stored files that still exist on disk, then deletes the
                    // report row, then rethrows.
                    foreach (var path in processedPaths)
                    {
                        if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
                        {
                            System.IO.File.Delete(path);
                        }
                    }
                    await _errorReportRepository.DeleteAsync(errorReport);
                    // The rethrow hands the original exception to the outer catch, which turns it
                    // into an Error result with its message.
                    throw;
                }

                // Id is filled only on success; on failure it keeps its default.
                result.Id = errorReport.Id;
                result.Result = Result.Success;
                result.Message = "Báo lỗi đã được tạo thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        public async Task<ErrorReportDetailResult> GetById(int id)
        {
            var result = new ErrorReportDetailResult();
            try
            {
                // Unlike GetMineById this lookup has no ownership check; media rows are included
                // so ToItem can list them.
                var errorReport = await _errorReportRepository.Query()
                    .Include(er => er.ErrorReportMedias)
                    .FirstOrDefaultAsync(er => er.Id == id);

                if (errorReport == null)
                {
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy báo lỗi";
                    return result;
                }

                result.ErrorReport = ToItem(errorReport);
                result.Result = Result.Success;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Lấy chi tiết báo lỗi theo Id, nhưng chỉ nếu báo lỗi đó thuộc về user đang login.
        /// Nếu report không thuộc user này -> trả NotFound (giống như không tìm thấy).
        /// </summary>
        public async Task<ErrorReportDetailResult> GetMineById(int id, int userId)
        {
            var result = new ErrorReportDetailResult();
            try
            {
                // Id and owner are checked in one query, so a report owned by someone else looks
                // exactly like one that does not exist.
                var errorReport = await _errorReportRepository.Query()
                    .Include(er => er.ErrorReportMedias)
                    .FirstOrDefaultAsync(er => er.Id == id && er.ReportedByUserId == userId);

                if (errorReport == null)
                {
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy báo lỗi";
                    return result;
                }

                result.ErrorReport = ToItem(errorReport);
                result.Result = Result.Success;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }

        public async Task<ErrorReportUpdateResult> UpdateStatus(ErrorReportUpdateModel model, CurrentUser currentUser)
        {
            var result = new ErrorReportUpdateResult();
            var currentTime = DateTimeHelper.CurrentTime();

            try
            {
                // GetByIdAsync is used without media because this path only changes fields on the
                // report.
                var errorReport = await _errorReportRepository.GetByIdAsync(model.Id);
                if (errorReport == null)
                {
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy báo lỗi";
                    return result;
                }

                // The old status is kept so it can be compared after the new one is saved.
                var trangThaiCu = errorReport.Status;

                errorReport.Status = model.Status;
                // AdminNote is always overwritten, so a null or empty note in the model clears any
                // earlier note.
                errorReport.AdminNote = model.AdminNote;
                errorReport.UpdatedTime = currentTime;
                errorReport.UpdatedBy = currentUser.UserId;
                errorReport.UpdatedByUserName = currentUser.UserName;
                // The change is saved before notifying, and NotifyReporterAsync handles its own
                // errors, so a failed notification cannot undo or fail the update.
                await _errorReportRepository.UpdateAsync(errorReport);

                // Báo cho người báo lỗi nếu trạng thái vừa thay đổi và có người báo (ReportedByUserId có giá trị).
                if (trangThaiCu != model.Status)
                {
                    // Saving the same status again, for example only to edit the note, sends
                    // nothing.
                    await NotifyReporterAsync(errorReport, currentUser);
                }

                result.ErrorReportId = errorReport.Id;
                result.Result = Result.Success;
                result.Message = "Cập nhật trạng thái báo lỗi thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Gửi thông báo cho người đã báo lỗi khi trạng thái report đổi.
        /// Lỗi gửi thông báo không làm fail việc đổi trạng thái.
        /// </summary>
        private async Task NotifyReporterAsync(ErrorReport errorReport, CurrentUser currentUser)
        {
            // Không gửi nếu lỗi do chính admin đổi trạng thái của report tự tạo (hiếm) hoặc không có người báo.
            if (!errorReport.ReportedByUserId.HasValue || errorReport.ReportedByUserId.Value <= 0 ||
                errorReport.ReportedByUserId.Value == currentUser.UserId)
            {
                // Skips when no reporter is recorded, when the id is zero or negative, or when the
                // user changing the status is the reporter.
                return;
            }

            try
            {
                // Values for the notification: Status uses the enum's description, Summary is cut
                // to 80 characters by RutGonMoTa, and an empty AdminNote is replaced by fixed
                // text.
                var data = new Dictionary<string, string>
                {
                    ["ErrorReportId"] = errorReport.Id.ToString(),
                    ["Status"] = errorReport.Status.GetDescription(),
                    // Tóm tắt ngắn để hiển thị trong body, tránh quá dài.
                    ["Summary"] = RutGonMoTa(errorReport.ErrorDescription, 80),
                    ["AdminNote"] = string.IsNullOrWhiteSpace(errorReport.AdminNote) ? "Không có ghi chú" : errorReport.AdminNote
                };

                // Sent to the reporter's user id under the StatusChangedNotification type code;
                // the last two arguments are passed as null.
                await _notificationService.SendAsync(
                    StatusChangedNotification,
                    errorReport.ReportedByUserId.Value,
                    data,
                    null,
                    null);
            }
            catch (Exception ex)
            {
                // Logged with the report id and not rethrown, so UpdateStatus still returns
                // success.
                _logger.LogError(ex, "Không gửi được thông báo đổi trạng thái cho báo lỗi {ErrorReportId}", errorReport.Id);
            }
        }

        /// <summary>
        /// Null or whitespace gives an empty string; otherwise the text is trimmed and, if longer
        /// than doDaiToiDa, cut to that length with "..." appended, so 100 characters with a limit
        /// of 80 become 83, while exactly 80 come back unchanged.
        /// </summary>
        private static string RutGonMoTa(string moTa, int doDaiToiDa)
        {
            if (string.IsNullOrWhiteSpace(moTa))
                return string.Empty;

            moTa = moTa.Trim();
            if (moTa.Length <= doDaiToiDa)
                return moTa;

            return moTa.Substring(0, doDaiToiDa) + "...";
        }

        /// <summary>
        /// Delete an error report
        /// </summary>
        /// <param name="id">Error report ID</param>
        /// <returns>Result indicating success or failure</returns>
        public async Task<BaseResult> Delete(int id)
        {
            var result = new BaseResult();
            try
            {
                // A missing report returns NotFound before any media or files are touched.
                var errorReport = await _errorReportRepository.GetByIdAsync(id);
                if (errorReport == null)
                {
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy báo lỗi";
                    return result;
                }
                // Media rows are loaded separately by ErrorReportId because GetByIdAsync does not
                // include them.
                var mediaItems = await _errorReportMediaRepository.Query()
                    .Where(erm => erm.ErrorReportId == id)
                    .ToListAsync();

                if (mediaItems.Any())
                {
                    foreach (var media in mediaItems)
                    {
                        // Files already missing from disk are skipped; their rows are still
                        // deleted below.
                        if (System.IO.File.Exists(media.SystemPath))
                        {
                            System.IO.File.Delete(media.SystemPath);
                        }
                    }

                    // Media rows are removed before the report itself, so no media row is left
                    // pointing at a deleted report.
                    await _errorReportMediaRepository.DeleteAsync(mediaItems);
                }


                await _errorReportRepository.DeleteAsync(errorReport);

                result.Result = Result.Success;
                result.Message = "Xóa báo lỗi thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Retrieve error reports by status.
        /// </summary>
        /// <param name="status">Error report status</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Page size</param>
        /// <returns>Error report list result</returns>
        public async Task<ErrorReportListResult> GetByStatus(
            ErrorReportStatus status,
            int pageIndex = 1,
            int pageSize = 20)
        {
            var result = new ErrorReportListResult();

            try
            {
                // Newest reports come first; media rows are included because ToItem maps them.
                var query = _errorReportRepository.Query()
                    .Include(er => er.ErrorReportMedias)
                    .Where(er => er.Status == status)
                    .OrderByDescending(er => er.CreatedTime);

                // The total is counted over the same filtered query before paging, so it covers
                // every report with this status.
                var totalCount = await query.CountAsync();

                // pageIndex is 1-based: pageIndex 3 with pageSize 20 skips 40 rows and takes up to
                // 20.
                var errorReports = await query
                    .Skip((pageIndex - 1) * pageSize)
                    .Take(pageSize)
                    .ToListAsync();

                // Each loaded entity is mapped through ToItem, which also resolves its image URLs.
                result.ErrorReports = errorReports.Select(ToItem).ToList();
                result.TotalCount = totalCount;
                // The requested paging values are echoed back unchanged next to the total.
                result.CurrentPage = pageIndex;
                result.PageSize = pageSize;
                result.Result = Result.Success;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }
    }
}

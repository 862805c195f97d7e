/*
 * Stores lesson media as files under the web root and keeps one repository row per file. An upload
 * writes the file to training-media/{lessonId}/ under a fresh GUID name that keeps the original
 * extension, then saves a row whose FileUrl is that path relative to the web root. DeleteMedia
 * turns FileUrl back into a disk path to remove the file, so the folder layout and the URL format
 * must stay in step. Listing and reordering only see rows not marked deleted, and order numbers
 * start at 1 within each lesson.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Training;
using Lada.Framework.Data.Domains.Training;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Training
{
    public class LocalMediaStorageService : IMediaStorageService
    {
        private readonly IRepository<TrainingLessonMedia> _mediaRepository;
        private readonly IWebHostEnvironment _environment;
        private const string MEDIA_FOLDER = "training-media";
        // Content types the web root would serve as a page, markup or script (html, svg, xml, js...).
        private static readonly FileExtensionContentTypeProvider ContentTypes = new FileExtensionContentTypeProvider();

        public LocalMediaStorageService(
            IRepository<TrainingLessonMedia> mediaRepository,
            IWebHostEnvironment environment)
        {
            _mediaRepository = mediaRepository;
            _environment = environment;
        }

        public async Task<LessonMediaItem> UploadMedia(int lessonId, IFormFile file, string caption, int orderNumber)
        {
            // One folder per lesson keeps lesson files apart and matches the FileUrl built below.
            var mediaDir = Path.Combine(_environment.WebRootPath, MEDIA_FOLDER, lessonId.ToString());
            if (!Directory.Exists(mediaDir))
                Directory.CreateDirectory(mediaDir);

            var fileExtension = Path.GetExtension(file.FileName);
            // The type is looked up from the file name's extension only, not from the content, and
            // an extension the provider does not know is accepted. For example, report.html maps
            // to text/html and is rejected, while report.pdf maps to application/pdf and passes.
            if (ContentTypes.TryGetContentType(file.FileName, out var contentType)
                && (contentType.Contains("html") || contentType.Contains("javascript") || contentType.Contains("ecmascript") || contentType.EndsWith("xml")
                    || contentType is "message/rfc822" or "application/hta" or "text/x-component"))
                throw new ArgumentException("Định dạng tệp không được hỗ trợ.");
            // The GUID name stops uploads that share a name from overwriting each other and keeps
            // the client's name out of the path; the client's name is still kept in FileName.
            var uniqueFileName = $"{Guid.NewGuid()}{fileExtension}";
            var filePath = Path.Combine(mediaDir, uniqueFileName);

            // The file is written before the row is inserted, so if the insert throws, the file
            // stays on disk with no row pointing to it.
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }

            var mediaType = GetMediaType(fileExtension);

            // Auto order number if not specified
            if (orderNumber <= 0)
            {
                // Takes the highest order among this lesson's live media. The nullable cast makes
                // an empty lesson give null, which becomes order 1; with orders 1, 2 and 5, the
                // new media gets 6.
                var maxOrder = await _mediaRepository.Query()
                    .Where(m => m.LessonId == lessonId && !m.IsDeleted)
                    .MaxAsync(m => (int?)m.OrderNumber);
                orderNumber = (maxOrder ?? 0) + 1;
            }

            var entity = new TrainingLessonMedia
            {
                LessonId = lessonId,
                FileName = file.FileName,
                FileUrl = $"/{MEDIA_FOLDER}/{lessonId}/{uniqueFileName}",
                MediaType = mediaType,
                OrderNumber = orderNumber,
                Caption = caption ?? string.Empty,
                FileSizeBytes = file.Length,
                CreatedTime = DateTimeOffset.Now
            };

            await _mediaRepository.InsertAsync(entity);

            return MappingExtensions.ToItem(entity);
        }

        public async Task<List<LessonMediaItem>> GetByLessonId(int lessonId)
        {
            var medias = await _mediaRepository.Query()
                .Where(m => m.LessonId == lessonId && !m.IsDeleted)
                .OrderBy(m => m.OrderNumber)
                .ToListAsync();

            return medias.Select(m => MappingExtensions.ToItem(m)).ToList();
        }

        public async Task<BaseResult> DeleteMedia(int mediaId)
        {
            var result = new BaseResult();

            // The lookup does not filter on IsDeleted, so a media row already marked deleted can
            // still be found here.
            var media = await _mediaRepository.Query().FirstOrDefaultAsync(m => m.Id == mediaId);
            if (media == null)
            {
                result.Result = Result.ERROR;
                result.Message = "Không tìm thấy media.";
                return result;
            }

            // Xóa file vật lý
            var filePath = Path.Combine(_environment.WebRootPath, media.FileUrl.TrimStart('/'));
            // A missing file is not an error, so the row is still deleted when the file is already
            // gone.
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }

            await _mediaRepository.DeleteAsync(media);

            result.Message = "Xóa media thành công.";
            return result;
        }

        public async Task<BaseResult> ReorderMedia(int lessonId, List<int> mediaIds)
        {
            var result = new BaseResult();

            var medias = await _mediaRepository.Query()
                .Where(m => m.LessonId == lessonId && !m.IsDeleted)
                .ToListAsync();

            // Each id gets its list position plus one. Ids not among this lesson's live media are
            // skipped, and media left out of the list keep their old numbers; with mediaIds [7,
            // 3], media 7 gets 1 and media 3 gets 2.
            for (int i = 0; i < mediaIds.Count; i++)
            {
                var media = medias.FirstOrDefault(m => m.Id == mediaIds[i]);
                if (media != null)
                {
                    media.OrderNumber = i + 1;
                }
            }

            // Every loaded media row is passed to the update, including rows whose order did not
            // change.
            await _mediaRepository.UpdateAsync(medias);

            result.Message = "Sắp xếp lại thành công.";
            return result;
        }

        private static TrainingMediaType GetMediaType(string extension)
        {
            // Matching is case-insensitive through ToLower, and any unlisted or empty extension
            // falls back to Document.
            return extension.ToLower() switch
            {
                ".jpg" or ".png" or ".gif" or ".svg" or ".jpeg" or ".webp" => TrainingMediaType.Image,
                ".mp4" or ".mov" or ".avi" or ".webm" => TrainingMediaType.Video,
                ".pdf" or ".ppt" or ".doc" or ".xls" or ".docx" or ".xlsx" or ".pptx" => TrainingMediaType.Document,
                _ => TrainingMediaType.Document
            };
        }
    }
}

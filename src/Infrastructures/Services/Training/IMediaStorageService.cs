/*
 * Declares storage of lesson media: uploading a form file with an optional caption and an order
 * number, listing a lesson's media, deleting one item, and reordering.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Training;

namespace Soldevel.BackEnd.Infrastructures.Services.Training
{
    public interface IMediaStorageService
    {
        /// <summary>
        /// The result is nullable, so a caller must check it before use.
        /// </summary>
        Task<LessonMediaItem?> UploadMedia(int lessonId, IFormFile file, string? caption, int orderNumber);
        Task<List<LessonMediaItem>> GetByLessonId(int lessonId);
        Task<BaseResult> DeleteMedia(int mediaId);
        Task<BaseResult> ReorderMedia(int lessonId, List<int> mediaIds);
    }
}

/*
 * Declares media operations that take uploaded form files: a picture upload tagged with a picture
 * type, a general media upload, and a lookup from a stored system path to a URL.
 */
using Microsoft.AspNetCore.Http;
using Lada.Framework.DTO.Results.Media;

namespace Soldevel.BackEnd.Infrastructures.Extensions
{
    public interface IBackwardCompatibleMediaService
    {
        Task<UploadPictureResult> UploadPictureAsync(IFormFile file, string picType);
        Task<UploadMediaResult> UploadMediaAsync(IFormFile file);
        /// <summary>
        /// This returns a task even though the name lacks the Async suffix, so callers must await
        /// it.
        /// </summary>
        Task<string> GetUrlBySystemPath(string systemPath);
    }
}

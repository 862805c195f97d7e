using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.Results.Media;
using Microsoft.AspNetCore.Http;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>Checks and stores uploaded videos on the local disk, as sent.</summary>
public interface IVideoService
{
    /// <summary>True when the file is an MP4, MOV, AVI or WebM (extension and content) within the size limit.</summary>
    Task<bool> ValidateVideoAsync(IFormFile file);

    Task<MediaProcessResult> ProcessVideoAsync(IFormFile file, VideoType videoType);
}

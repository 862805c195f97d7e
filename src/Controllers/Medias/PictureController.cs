/*
 * Receives single image uploads for several content areas and hands each to
 * IUnifiedMediaService.ProcessImageAsync, with an ImageType that tells the service what the image
 * is for. Every action follows the same path: reject a missing or empty file with 400, process it,
 * then map the media result onto UploadPictureResult and return 200. Actions that take an
 * IFormFile parameter bind it from a form field named "file". The others read Request.Form.Files
 * and accept whatever field name was used. The thumb variants also pass back OgImageUrl.
 */
using System.Threading.Tasks;
using Lada.Framework.Base.DataMvk.Medias;
using Lada.Framework.DTO.Results.Media;
using Lada.Framework.Infrastructures.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Medias;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class PictureController : ControllerBase
{
    /// <summary>
    /// The single dependency that all actions share; this controller keeps no other state.
    /// </summary>
    private readonly IUnifiedMediaService _unifiedMediaService;

    public PictureController(IUnifiedMediaService unifiedMediaService)
    {
        _unifiedMediaService = unifiedMediaService;
    }

    /// <summary>
    /// The file is bound by parameter name, so the multipart field must be called "file". An upload
    /// under any other field name arrives as null and is rejected.
    /// </summary>
    [HttpPost("UploadPostContentPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadPostContentPicture)]
    public async Task<IActionResult> UploadPostContentPicture(IFormFile file)
    {
        // A null file means no matching form part was sent, and a zero Length means the part was
        // empty. Both cases return a plain-string 400, unlike the Request.Form actions, which
        // return an object with a Message property.
        if (file == null || file.Length == 0)
        {
            return BadRequest("No file uploaded.");
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.PostContent);

        // The response is 200 whatever res.Result says, so a processing failure reaches the client
        // only through the Result and Message fields.
        return Ok(new UploadPictureResult
        {
            Id = res.MediaId ?? System.Guid.Empty, 
            Url = res.Url,
            Result = res.Result,
            Message = res.Message
        });
    }

    /// <summary>
    /// There is no IFormFile parameter here, so the file comes from the raw form collection
    /// regardless of its field name.
    /// </summary>
    [HttpPost("UploadPostThumbPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadPostThumbPicture)]
    public async Task<IActionResult> UploadPostThumbPicture()
    {
        // An empty collection, for example a form with no file parts, gets a 400 with a Message
        // object.
        var files = Request.Form.Files;
        if (files.Count <= 0)
        {
            return BadRequest(new { Message = "Không có file nào truyền vào!" });
        }

        // Only the first file is processed; any further files in the same request are ignored.
        var file = files[0];
        // IFormFile.Length is never negative, so this test rejects exactly the zero-byte uploads.
        if (file.Length <= 0)
        {
            return BadRequest(new { Message = "File truyền vào không có dữ liệu!" });
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.PostThumb);

        return Ok(new UploadPictureResult
        {
            Id = res.MediaId ?? System.Guid.Empty, 
            Url = res.Url,
            OgImageUrl = res.OgImageUrl,
            Result = res.Result,
            Message = res.Message
        });
    }

    /// <summary>
    /// This action reads the upload the same way as UploadPostThumbPicture but returns no
    /// OgImageUrl, matching the other content-picture responses.
    /// </summary>
    [HttpPost("UploadJobPostContentPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadJobPostContentPicture)]
    public async Task<IActionResult> UploadJobPostContentPicture()
    {
        var files = Request.Form.Files;
        if (files.Count <= 0)
        {
            return BadRequest(new { Message = "Không có file nào truyền vào!" });
        }

        var file = files[0];
        if (file.Length <= 0)
        {
            return BadRequest(new { Message = "File truyền vào không có dữ liệu!" });
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.JobPostContent);

        return Ok(new UploadPictureResult
        {
            Id = res.MediaId ?? System.Guid.Empty, 
            Url = res.Url,
            Result = res.Result,
            Message = res.Message
        });
    }

    /// <summary>
    /// This action is the same as UploadPostThumbPicture except that it uses the JobPostThumb image
    /// type and its own role.
    /// </summary>
    [HttpPost("UploadJobPostThumbPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadJobPostThumbPicture)]
    public async Task<IActionResult> UploadJobPostThumbPicture()
    {
        var files = Request.Form.Files;
        if (files.Count <= 0)
        {
            return BadRequest(new { Message = "Không có file nào truyền vào!" });
        }

        var file = files[0];
        if (file.Length <= 0)
        {
            return BadRequest(new { Message = "File truyền vào không có dữ liệu!" });
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.JobPostThumb);

        return Ok(new UploadPictureResult
        {
            Id = res.MediaId ?? System.Guid.Empty, 
            Url = res.Url,
            OgImageUrl = res.OgImageUrl,
            Result = res.Result,
            Message = res.Message
        });
    }

    #region Product

    /// <summary>
    /// This action reads from Request.Form.Files and, like the content uploads, returns no
    /// OgImageUrl.
    /// </summary>
    [HttpPost("UploadOrderPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadOrderPicture)]
    public async Task<IActionResult> UploadOrderPicture()
    {
        var files = Request.Form.Files;
        if (files.Count <= 0)
        {
            return BadRequest(new { Message = "Không có file nào truyền vào!" });
        }

        var file = files[0];
        if (file.Length <= 0)
        {
            return BadRequest(new { Message = "File truyền vào không có dữ liệu!" });
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.OrderPicture);

        return Ok(new UploadPictureResult
        {
            Id = res.MediaId ?? System.Guid.Empty, 
            Url = res.Url,
            Result = res.Result,
            Message = res.Message
        });
    }

    /// <summary>
    /// This thumb action returns OgImageUrl alongside Url, like the other thumb uploads.
    /// </summary>
    [HttpPost("UploadProductThumbPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadProductThumbPicture)]
    public async Task<IActionResult> UploadProductThumbPicture()
    {
        var files = Request.Form.Files;
        if (files.Count <= 0)
        {
            return BadRequest(new { Message = "Không có file nào truyền vào!" });
        }

        var file = files[0];
        if (file.Length <= 0)
        {
            return BadRequest(new { Message = "File truyền vào không có dữ liệu!" });
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.ProductThumb);

        return Ok(new UploadPictureResult
        {
            Id = res.MediaId ?? System.Guid.Empty, 
            Url = res.Url,
            OgImageUrl = res.OgImageUrl,
            Result = res.Result,
            Message = res.Message
        });
    }

    /// <summary>
    /// This action binds the file by name "file" and returns the shorter content-picture response.
    /// </summary>
    [HttpPost("UploadProductContentPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadProductContentPicture)]
    public async Task<IActionResult> UploadProductContentPicture(IFormFile file)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest("No file uploaded.");
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.ProductContent);

        return Ok(new UploadPictureResult
            {
                Id = res.MediaId ?? System.Guid.Empty, Url = res.Url,
                Result = res.Result, Message = res.Message
            }
        );
    }

    /// <summary>
    /// This action is identical in shape to UploadProductContentPicture, using the TopicContent
    /// type.
    /// </summary>
    [HttpPost("UploadTopicContentPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadTopicContentPicture)]
    public async Task<IActionResult> UploadTopicContentPicture(IFormFile file)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest("No file uploaded.");
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.TopicContent);

        return Ok(new UploadPictureResult
            {
                Id = res.MediaId ?? System.Guid.Empty, Url = res.Url,
                Result = res.Result, Message = res.Message
            }
        );
    }

    /// <summary>
    /// Either of the two InternalNews roles allows this upload; no Picture role is involved.
    /// </summary>
    [HttpPost("UploadInternalNewsContentPicture")]
    [Authorize(Roles = $"{RoleStrs.InternalNews.Manage},{RoleStrs.InternalNews.PublishAll}")]
    public async Task<IActionResult> UploadInternalNewsContentPicture(IFormFile file)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest("No file uploaded.");
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.InternalNewsContent);

        return Ok(new UploadPictureResult
            {
                Id = res.MediaId ?? System.Guid.Empty, Url = res.Url,
                Result = res.Result, Message = res.Message
            }
        );
    }

    /// <summary>
    /// The LessonContent image type is the only difference from the other IFormFile content
    /// uploads.
    /// </summary>
    [HttpPost("UploadLessonContentPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadLessonContentPicture)]
    public async Task<IActionResult> UploadLessonContentPicture(IFormFile file)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest("No file uploaded.");
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.LessonContent);

        return Ok(new UploadPictureResult
            {
                Id = res.MediaId ?? System.Guid.Empty, Url = res.Url,
                Result = res.Result, Message = res.Message
            }
        );
    }

    #endregion

    /// <summary>
    /// The General image type is meant for uploads that fit none of the specific content areas
    /// above; validation and response shape match the other IFormFile actions.
    /// </summary>
    [HttpPost("UploadGeneralPicture")]
    [Authorize(Roles = RoleStrs.Picture.UploadGeneralPicture)]
    public async Task<IActionResult> UploadGeneralPicture(IFormFile file)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest("No file uploaded.");
        }

        var res = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.General);

        return Ok(new UploadPictureResult
        {
            Id = res.MediaId ?? System.Guid.Empty, 
            Url = res.Url,
            Result = res.Result,
            Message = res.Message
        });
    }
}

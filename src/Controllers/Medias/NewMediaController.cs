/*
 * Exposes authenticated HTTP endpoints that take uploaded images and videos as form files and hand
 * each one to IUnifiedMediaService, which does the validation, processing and storage. Every
 * action follows the same shape. It rejects a missing or zero-length file with a plain-text 400,
 * parses or fixes the media type, awaits one service call, then maps the returned Result to 200 or
 * 400 with an anonymous JSON body. The attendance and truck-activity actions also build
 * ImageSaveOptions so the service can record the image against a record id taken from the route.
 * Any exception becomes a 500 carrying the exception message.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Medias
{
    /// <summary>
    /// Controller mới cho media upload
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class NewMediaController : ControllerBase
    {
        /// <summary>
        /// The controller's only collaborator. The controller keeps no state of its own between
        /// requests, so each endpoint is one call into this service plus response shaping.
        /// </summary>
        private readonly IUnifiedMediaService _unifiedMediaService;
        /// <summary>
        /// Supplied by dependency injection. ASP.NET Core creates a controller per request, so the
        /// service's registered lifetime decides what is shared across requests.
        /// </summary>
        public NewMediaController(IUnifiedMediaService unifiedMediaService)
        {
            _unifiedMediaService = unifiedMediaService;
        }

#region Image Upload Methods

        /// <summary>
        /// Upload ảnh đơn
        /// </summary>
        [HttpPost("upload-image")]
        [Authorize(Roles = "NewMedia.UploadImage")]
        public async Task<IActionResult> UploadImage(
            IFormFile file,
            [FromForm] string imageType = "general")
        {
            // The class-level [Authorize] and this method's role attribute both apply, so the
            // caller must be authenticated and also hold the NewMedia.UploadImage role.
            try
            {
                // Rejects both an absent form field and a zero-byte upload. This early 400 has a
                // plain string body, unlike the JSON object returned for service failures further
                // down.
                if (file == null || file.Length == 0)
                {
                    return BadRequest("Không có file được upload");
                }

                // The parse ignores case, so "general" and "GENERAL" both give ImageType.General.
                // A value that names no member, such as "banner-x", falls back to General instead
                // of failing the request.
                var imageTypeEnum = Enum.TryParse<ImageType>(imageType, true, out var parsedType)
                    ? parsedType
                    : ImageType.General;

                // Unlike UploadVideo, no separate content check happens here, so any rejection of
                // the file has to come back through result.Result and result.Message.
                var result = await _unifiedMediaService.ProcessImageAsync(
                    file,
                    imageTypeEnum);

                // Only Result.OK counts as success; every other Result value becomes a 400
                // carrying the service's message.
                if (result.Result == Result.OK)
                {
                    // Returns the public URL, the storage path and the size reported by the
                    // service.
                    return Ok(new
                    {
                        success = true,
                        message = "Upload thành công",
                        data = new
                        {
                            url = result.Url,
                            path = result.SystemPath,
                            fileSize = result.FileSize
                        }
                    });
                }
                else
                {
                    return BadRequest(new
                    {
                        success = false,
                        message = result.Message
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the service end here as a 500 whose message is a fixed
                // server-error label followed by the exception text.
                return StatusCode(500, new
                {
                    success = false,
                    message = "Lỗi server: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Upload nhiều ảnh
        /// </summary>
        [HttpPost("upload-multiple-images")]
        [Authorize(Roles = "NewMedia.UploadMultipleImages")]
        public async Task<IActionResult> UploadMultipleImages(
            List<IFormFile> files,
            [FromForm] string imageType = "general")
        {
            // Requires the NewMedia.UploadMultipleImages role. The list is bound from repeated
            // form fields named files.
            try
            {
                // Only an absent or empty list is rejected. Individual entries, including
                // zero-length ones, are passed to the service without a check here.
                if (files == null || !files.Any())
                {
                    return BadRequest("Không có file được upload");
                }

                // Same fallback rule as UploadImage. One imageType applies to every file in the
                // batch, and an unknown name becomes General.
                var imageTypeEnum = Enum.TryParse<ImageType>(imageType, true, out var parsedType)
                    ? parsedType
                    : ImageType.General;

                // The count in the response message is the number of results the service returned;
                // this code does not compare it with the number of files sent.
                var results = await _unifiedMediaService.ProcessMultipleImagesAsync(
                    files,
                    imageTypeEnum);

                // Once the service returns, the response is always 200 with success true, even if
                // some or all files failed. Callers must read each item's own success flag and
                // message, and items carry no file size, unlike the single-image response.
                return Ok(new
                {
                    success = true,
                    message = $"Đã xử lý {results.Count} ảnh",
                    data = results.Select(r => new
                    {
                        url = r.Url,
                        path = r.SystemPath,
                        success = r.Result == Result.OK,
                        message = r.Message
                    })
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    success = false,
                    message = "Lỗi server: " + ex.Message
                });
            }
        }

#endregion

#region Video Upload Methods

        /// <summary>
        /// Upload video
        /// </summary>
        [HttpPost("upload-video")]
        [Authorize(Roles = "NewMedia.UploadVideo")]
        public async Task<IActionResult> UploadVideo(
            IFormFile file,
            [FromForm] string videoType = "general")
        {
            // Requires the NewMedia.UploadVideo role on top of authentication.
            try
            {
                // Same empty-upload rule as the image actions.
                if (file == null || file.Length == 0)
                {
                    return BadRequest("Không có file được upload");
                }

                // Kiểm tra file có phải video không
                var isVideo = await _unifiedMediaService.ValidateVideoAsync(file);
                // The service's video check runs before any processing. A file that fails it gets
                // a plain-text 400, and ProcessVideoAsync is never called for it.
                if (!isVideo)
                {
                    return BadRequest("File không phải video hợp lệ");
                }

                // Case-insensitive, with a fallback: an unrecognised videoType name is processed
                // as VideoType.General.
                var videoTypeEnum = Enum.TryParse<VideoType>(videoType, true, out var parsedType)
                    ? parsedType
                    : VideoType.General;

                var result = await _unifiedMediaService.ProcessVideoAsync(
                    file,
                    videoTypeEnum);

                // As with images, anything other than Result.OK becomes a 400 with the service's
                // message. Success returns the URL, path and file size.
                if (result.Result == Result.OK)
                {
                    return Ok(new
                    {
                        success = true,
                        message = "Upload video thành công",
                        data = new
                        {
                            url = result.Url,
                            path = result.SystemPath,
                            fileSize = result.FileSize
                        }
                    });
                }
                else
                {
                    return BadRequest(new
                    {
                        success = false,
                        message = result.Message
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either the validation call or the processing call become a 500
                // with the exception message.
                return StatusCode(500, new
                {
                    success = false,
                    message = "Lỗi server: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Upload media bất kỳ (tự động nhận diện loại)
        /// </summary>
        [HttpPost("upload-media")]
        [Authorize(Roles = "NewMedia.UploadMedia")]
        public async Task<IActionResult> UploadMedia(IFormFile file)
        {
            // Requires the NewMedia.UploadMedia role. Unlike the typed actions, the client chooses
            // no image or video type, and both branches use the General variant.
            try
            {
                if (file == null || file.Length == 0)
                {
                    return BadRequest("Không có file được upload");
                }

                // Phát hiện loại media
                var mediaType = await _unifiedMediaService.DetectAndValidateMediaTypeAsync(file);
                // A null detection result means the file is neither a supported image nor a
                // supported video. The request stops with a plain-text 400 that names the accepted
                // formats.
                if (mediaType == null)
                {
                    return BadRequest("File không được hỗ trợ. Chỉ chấp nhận ảnh (JPG, PNG, WebP) hoặc video (MP4, AVI, MOV)");
                }

                // Tự động xử lý theo loại
                if (mediaType == Lada.Framework.Infrastructures.Services.MediaType.Image)
                {
                    // As in UploadImage, a failed ProcessImageAsync returns 400 with the service's
                    // message.
                    var result = await _unifiedMediaService.ProcessImageAsync(file, ImageType.General);
                    if (result.Result != Result.OK)
                    {
                        return BadRequest(new
                        {
                            success = false,
                            message = result.Message
                        });
                    }
                    // The success body labels the detected kind "image" and, unlike UploadImage,
                    // leaves out the file size and message.
                    return Ok(new
                    {
                        success = true,
                        mediaType = "image",
                        data = new
                        {
                            url = result.Url,
                            path = result.SystemPath
                        }
                    });
                }
                else // Video
                {
                    // Any non-null type other than Image is treated as video; a failed result
                    // likewise returns 400.
                    var result = await _unifiedMediaService.ProcessVideoAsync(file, VideoType.General);
                    if (result.Result != Result.OK)
                    {
                        return BadRequest(new
                        {
                            success = false,
                            message = result.Message
                        });
                    }
                    // Mirrors the image branch with mediaType "video"; the file size is likewise
                    // not returned.
                    return Ok(new
                    {
                        success = true,
                        mediaType = "video",
                        data = new
                        {
                            url = result.Url,
                            path = result.SystemPath
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions from detection or from either processing call land here.
                return StatusCode(500, new
                {
                    success = false,
                    message = "Lỗi server: " + ex.Message
                });
            }
        }

#endregion


#region Attendance and Truck Activity Upload Methods

        /// <summary>
        /// Upload ảnh cho attendance (chấm công)
        /// </summary>
        [HttpPost("attendance/{attendanceId}/upload-image")]
        [Authorize(Roles = "NewMedia.UploadAttendanceImage")]
        public async Task<IActionResult> UploadAttendanceImage(IFormFile file, int attendanceId)
        {
            // Requires the NewMedia.UploadAttendanceImage role. attendanceId comes from the route
            // and is not checked here, so any requirement that it match an existing record rests
            // with the service and the database.
            try
            {
                if (file == null || file.Length == 0)
                {
                    return BadRequest("Không có file được upload");
                }

                // Tạo system info hợp lệ vì database yêu cầu
                int systemUserId = 1; // System user mặc định
                // The audit fields always get user id 1 and the name "admin". The identity of the
                // calling user is not read from the request.
                string systemUserName = "admin"; // System user name mặc định

                // SaveToDatabase and AttendanceId are passed to ProcessImageWithDatabaseAsync,
                // whose result supplies the MediaId returned below. AltText and Caption are fixed
                // labels, not taken from the request.
                var saveOptions = new Lada.Framework.DTO.Models.Media.ImageSaveOptions
                {
                    ImageType = ImageType.AttendanceImage,
                    SaveToDatabase = true,
                    AttendanceId = attendanceId,
                    CreatedBy = systemUserId,
                    CreatedByUserName = systemUserName,
                    UpdatedBy = systemUserId,
                    UpdatedByUserName = systemUserName,
                    AltText = "Ảnh chấm công",
                    Caption = "Ảnh chấm công"
                };

                var result = await _unifiedMediaService.ProcessImageWithDatabaseAsync(file, saveOptions);

                // On success the response carries the new MediaId and echoes the route id; a
                // failure is a 400 with the service's message.
                if (result.Result == Result.OK)
                {
                    return Ok(new
                    {
                        success = true,
                        message = "Upload ảnh chấm công thành công",
                        data = new
                        {
                            url = result.Url,
                            mediaId = result.MediaId,
                            attendanceId = attendanceId
                        }
                    });
                }
                else
                {
                    return BadRequest(new
                    {
                        success = false,
                        message = result.Message
                    });
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the service become a 500 with the exception message.
                return StatusCode(500, new
                {
                    success = false,
                    message = "Lỗi server: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Upload ảnh cho truck activity (hoạt động xe)
        /// </summary>
        [HttpPost("truck-activity/{truckActivityId}/upload-image")]
        [Authorize(Roles = "NewMedia.UploadTruckActivityImage")]
        public async Task<IActionResult> UploadTruckActivityImage(IFormFile file, int truckActivityId)
        {
            // Requires the NewMedia.UploadTruckActivityImage role. truckActivityId is taken from
            // the route without a check here.
            try
            {
                if (file == null || file.Length == 0)
                {
                    return BadRequest("Không có file được upload");
                }

                // Tạo system info hợp lệ vì database yêu cầu
                int systemUserId = 1; // System user mặc định
                // Uses the same fixed audit identity as the attendance upload: id 1 and the name
                // "admin".
                string systemUserName = "admin"; // System user name mặc định

                // Differs from the attendance options only in ImageType, the TruckActivityId link
                // and the fixed labels.
                var saveOptions = new Lada.Framework.DTO.Models.Media.ImageSaveOptions
                {
                    ImageType = ImageType.TruckActivityImage,
                    SaveToDatabase = true,
                    TruckActivityId = truckActivityId,
                    CreatedBy = systemUserId,
                    CreatedByUserName = systemUserName,
                    UpdatedBy = systemUserId,
                    UpdatedByUserName = systemUserName,
                    AltText = "Ảnh hoạt động xe",
                    Caption = "Ảnh hoạt động xe"
                };

                var result = await _unifiedMediaService.ProcessImageWithDatabaseAsync(file, saveOptions);

                // Unlike UploadAttendanceImage, a failed result still returns 200, with success
                // false, the service's message and data null. A successful result carries the URL,
                // the MediaId and the echoed route id.
                return Ok(new
                {
                    success = result.Result == Result.OK,
                    message = result.Message,
                    data = result.Result == Result.OK ? new
                    {
                        url = result.Url,
                        mediaId = result.MediaId,
                        truckActivityId = truckActivityId
                    } : null
                });
            }
            catch (Exception ex)
            {
                // Exceptions from the service become a 500 with the exception message.
                return StatusCode(500, new
                {
                    success = false,
                    message = "Lỗi server: " + ex.Message
                });
            }
        }

#endregion

#region Utility Methods

        /// <summary>
        /// Kiểm tra file có phải ảnh không
        /// </summary>
        [HttpPost("validate-image")]
        [Authorize(Roles = "NewMedia.ValidateImage")]
        public async Task<IActionResult> ValidateImage(IFormFile file)
        {
            // Requires the NewMedia.ValidateImage role. It reports validity only and calls no
            // processing method.
            try
            {
                if (file == null || file.Length == 0)
                {
                    return BadRequest("Không có file được upload");
                }

                var isValid = await _unifiedMediaService.ValidateImageAsync(file);
                // A file that fails validation still gets 200 with success true. The outcome shows
                // only in isValid and the matching message.
                return Ok(new
                {
                    success = true,
                    isValid = isValid,
                    message = isValid ? "File ảnh hợp lệ" : "File không phải ảnh hợp lệ"
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    success = false,
                    message = "Lỗi server: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Lấy URL từ system path
        /// </summary>
        [HttpGet("get-url")]
        [Authorize(Roles = "NewMedia.GetUrlBySystemPath")]
        public async Task<IActionResult> GetUrlBySystemPath([FromQuery] string systemPath)
        {
            // Requires the NewMedia.GetUrlBySystemPath role; systemPath is read from the query
            // string.
            try
            {
                // Rejects only null and "". A path made only of whitespace is passed on to the
                // service.
                if (string.IsNullOrEmpty(systemPath))
                {
                    return BadRequest("SystemPath không được để trống");
                }

                var url = await _unifiedMediaService.GetUrlBySystemPathAsync(systemPath);
                // Echoes the requested path next to whatever URL the service returned.
                return Ok(new
                {
                    success = true,
                    systemPath = systemPath,
                    url = url
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new
                {
                    success = false,
                    message = "Lỗi server: " + ex.Message
                });
            }
        }

#endregion


    }
}

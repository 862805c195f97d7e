/*
 * Serves the HTTP endpoints for lessons and their media files. Lesson reads, saves, deletes and
 * reorders go to the lesson service, and media upload, listing, deletion and reordering go to the
 * media storage service. The controller does little work of its own: it checks the model, stamps
 * the caller's identity on saves, checks uploaded files and turns argument errors from the storage
 * service into 400 replies. Every other result is returned with HTTP 200 as the service produced
 * it.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Soldevel.BackEnd.Infrastructures.Services.Training;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Controllers.Training
{
    /// <summary>
    /// The class-level attribute requires an authenticated caller. Each action also demands a role
    /// named "Lesson.&lt;Action&gt;".
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class LessonController : ControllerBase
    {
        /// <summary>
        /// Lesson records are handled by the lesson service, and uploaded files and their metadata
        /// by the media storage service.
        /// </summary>
        private readonly ILessonService _lessonService;
        private readonly IMediaStorageService _mediaStorageService;

        public LessonController(
            ILessonService lessonService,
            IMediaStorageService mediaStorageService)
        {
            _lessonService = lessonService;
            _mediaStorageService = mediaStorageService;
        }

        // ── GetBySectionId ──

        /// <summary>Lấy danh sách bài học theo Section Id</summary>
        [HttpGet("GetBySectionId")]
        [Authorize(Roles = "Lesson.GetBySectionId")]
        public async Task<IActionResult> GetBySectionId(int sectionId)
        {
            // Returns only the lessons attached to the given section. GetByCourseId covers the
            // whole course, and GetStandaloneByCourseId covers only lessons outside sections.
            var items = await _lessonService.GetBySectionId(sectionId);
            return Ok(items);
        }

        /// <summary>Lấy TẤT CẢ lessons của course (section + standalone)</summary>
        [HttpGet("GetByCourseId")]
        [Authorize(Roles = "Lesson.GetByCourseId")]
        public async Task<IActionResult> GetByCourseId(int courseId)
        {
            var items = await _lessonService.GetByCourseId(courseId);
            return Ok(items);
        }

        /// <summary>Lấy standalone lessons của course</summary>
        [HttpGet("GetStandaloneByCourseId")]
        [Authorize(Roles = "Lesson.GetStandaloneByCourseId")]
        public async Task<IActionResult> GetStandaloneByCourseId(int courseId)
        {
            var items = await _lessonService.GetStandaloneByCourseId(courseId);
            return Ok(items);
        }

        // ── GetById ──

        /// <summary>Lấy thông tin bài học theo Id</summary>
        [HttpGet("GetById")]
        [Authorize(Roles = "Lesson.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var model = await _lessonService.GetById(id);
            return Ok(model);
        }

        /// <summary>Lấy detail bài học</summary>
        [HttpGet("GetDetail")]
        [Authorize(Roles = "Lesson.GetDetail")]
        public async Task<IActionResult> GetDetail(int id)
        {
            // GetById and GetDetail call different service methods (GetById and GetDetailById) and
            // may return different shapes for the same id.
            var detail = await _lessonService.GetDetailById(id);
            return Ok(detail);
        }

        // ── CreateOrUpdate ──

        /// <summary>Thêm mới hoặc cập nhật bài học</summary>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Lesson.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate(
            [FromBody] LessonModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // UpdatedBy and UpdatedByUserName from the body are replaced with the caller's claims
            // before the lesson service is called.
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;

            var result = await _lessonService.CreateOrUpdate(model);
            return Ok(result);
        }

        // ── Delete ──

        /// <summary>Xóa bài học</summary>
        [HttpDelete("Delete")]
        [Authorize(Roles = "Lesson.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _lessonService.Delete(id);
            return Ok(result);
        }

        // ── Reorder ──

        /// <summary>Đổi thứ tự bài học trong Section (drag & drop)</summary>
        [HttpPost("Reorder")]
        [Authorize(Roles = "Lesson.Reorder")]
        public async Task<IActionResult> Reorder(
            int sectionId,
            [FromBody] List<int> lessonIds)
        {
            // The section id comes from the query string and the lesson ids from the body, listed
            // in the order the client wants.
            var result = await _lessonService.Reorder(sectionId, lessonIds);
            return Ok(result);
        }

        /// <summary>Đổi global_order của standalone lessons</summary>
        [HttpPost("ReorderGlobal")]
        [Authorize(Roles = "Lesson.ReorderGlobal")]
        public async Task<IActionResult> ReorderGlobal(
            int courseId,
            [FromBody] List<int> lessonIds)
        {
            // This endpoint calls the same service method that
            // CourseController.SaveCurriculumOrder uses for standalone lessons.
            var result = await _lessonService.ReorderGlobal(courseId, lessonIds);
            return Ok(result);
        }

        // ── Media ──

        /// <summary>Upload media cho bài học</summary>
        [HttpPost("{lessonId}/UploadMedia")]
        [Authorize(Roles = "Lesson.UploadMedia")]
        public async Task<IActionResult> UploadMedia(
            int lessonId,
            IFormFile file,
            [FromForm] string caption = "",
            [FromForm] int orderNumber = 0)
        {
            // A missing file or an empty one (Length 0) is rejected with 400 before the storage
            // service is called.
            if (file == null || file.Length == 0)
            {
                return BadRequest("File không hợp lệ.");
            }

            // Only ArgumentException from the storage service becomes a 400 carrying the exception
            // message. Any other exception propagates out of the action.
            try
            {
                var result = await _mediaStorageService.UploadMedia(lessonId, file, caption, orderNumber);
                return Ok(result);
            }
            catch (ArgumentException ex)
            {
                // A file type the web root would serve as a page or script is refused.
                return BadRequest(ex.Message);
            }
        }

        /// <summary>Lấy danh sách media của bài học</summary>
        [HttpGet("{lessonId}/GetMedia")]
        [Authorize(Roles = "Lesson.GetMedia")]
        public async Task<IActionResult> GetMedia(int lessonId)
        {
            // The lesson id comes from the route segment {lessonId}, not from the query string.
            var items = await _mediaStorageService.GetByLessonId(lessonId);
            return Ok(items);
        }

        /// <summary>Xóa media</summary>
        [HttpDelete("DeleteMedia")]
        [Authorize(Roles = "Lesson.DeleteMedia")]
        public async Task<IActionResult> DeleteMedia(int mediaId)
        {
            // Media is deleted by its own id alone, with no lesson id in the route.
            var result = await _mediaStorageService.DeleteMedia(mediaId);
            return Ok(result);
        }

        /// <summary>Reorder media của bài học</summary>
        [HttpPost("{lessonId}/ReorderMedia")]
        [Authorize(Roles = "Lesson.ReorderMedia")]
        public async Task<IActionResult> ReorderMedia(
            int lessonId,
            [FromBody] List<int> mediaIds)
        {
            // The media ids in the body carry the new order for the lesson named in the route, and
            // the storage service applies it.
            var result = await _mediaStorageService.ReorderMedia(lessonId, mediaIds);
            return Ok(result);
        }
    }
}

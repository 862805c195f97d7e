/*
 * Serves the HTTP endpoints for training courses: search, list, read, save and delete through the
 * course service, plus a course outline built from two other services. GetCurriculum reads every
 * section and every lesson item of a course, puts the lessons under their sections, adds
 * standalone lessons as top-level entries and returns one list sorted by a shared global order.
 * SaveCurriculumOrder takes the order back from the client. It writes each section's global order
 * on its own and hands the standalone lessons over as one ordered id list.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Soldevel.BackEnd.Infrastructures.Services.Training;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Controllers.Training
{
    /// <summary>
    /// Every action needs an authenticated caller, and each action also demands its own role named
    /// after the controller and action, such as "Course.Delete".
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CourseController : ControllerBase
    {
        /// <summary>
        /// The section and lesson services are used only by the curriculum endpoints; all other
        /// actions go through the course service.
        /// </summary>
        private readonly ICourseService _courseService;
        private readonly ISectionService _sectionService;
        private readonly ILessonService _lessonService;

        public CourseController(
            ICourseService courseService,
            ISectionService sectionService,
            ILessonService lessonService)
        {
            _courseService = courseService;
            _sectionService = sectionService;
            _lessonService = lessonService;
        }

        // ── Search (SmartTable) ──

        /// <summary>Tìm kiếm khóa học có phân trang</summary>
        [HttpPost("Search")]
        [Authorize(Roles = "Course.Search")]
        public async Task<IActionResult> Search(
            [FromBody] SmartTableParam param)
        {
            // Paging, filtering and sorting are carried in the SmartTable parameter and done by
            // the service; the result is returned unchanged.
            var result = await _courseService.Search(param);
            return Ok(result);
        }

        // ── GetAll ──

        /// <summary>Lấy danh sách tất cả khóa học</summary>
        [HttpGet("GetAll")]
        [Authorize(Roles = "Course.GetAll")]
        public async Task<IActionResult> GetAll()
        {
            // The list is scoped by the caller's user id, taken from the claims of the current
            // request rather than from any request parameter.
            var user = UserHelper.GetCurrentUser(User);
            var items = await _courseService.GetAll(user.UserId);
            return Ok(items);
        }

        // ── GetById ──

        /// <summary>Lấy thông tin khóa học theo Id</summary>
        [HttpGet("GetById")]
        [Authorize(Roles = "Course.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var model = await _courseService.GetById(id);
            return Ok(model);
        }

        // ── CreateOrUpdate ──

        /// <summary>Thêm mới hoặc cập nhật khóa học</summary>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Course.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate(
            [FromBody] CourseModel model)
        {
            // Model validation failures return 400 with the field errors before the user is read
            // or the service is called.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Any UpdatedBy or UpdatedByUserName sent in the body is overwritten with the caller's
            // identity from the claims.
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;

            // If the claims yield no positive user id or no user name, the save is skipped and the
            // reply is HTTP 200 with success = 2 and a message, not an error status.
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return Ok(new { success = 2, message = $"Không xác định được người dùng {user.UserId} - {user.UserName}" });
            }

            var result = await _courseService.CreateOrUpdate(model);
            return Ok(result);
        }

        // ── Delete ──

        /// <summary>Xóa khóa học</summary>
        [HttpDelete("Delete")]
        [Authorize(Roles = "Course.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _courseService.Delete(id);
            return Ok(result);
        }

        // ── GetCurriculum ──

        /// <summary>Lấy curriculum (outline) — sections + standalone lessons sorted by global_order</summary>
        [HttpGet("GetCurriculum")]
        [Authorize(Roles = "Course.GetCurriculum")]
        public async Task<IActionResult> GetCurriculum(int courseId)
        {
            // Sections and lesson items are fetched with two separate calls, and all grouping and
            // ordering is then done in memory.
            var sections = await _sectionService.GetByCourseId(courseId);
            var allLessons = await _lessonService.GetLessonItemsByCourseId(courseId);

            // Group lessons by section
            var lessonsBySection = allLessons
                .Where(l => l.SectionId.HasValue)
                .GroupBy(l => l.SectionId!.Value)
                .ToDictionary(g => g.Key, g => g.OrderBy(l => l.OrderNumber).ToList());

            var curriculum = new List<Infrastructures.DTO.Items.Training.CurriculumItem>();

            // Add sections as curriculum items
            foreach (var section in sections)
            {
                // A section whose GlobalOrder is not above zero gets OrderNumber × 1000 as its
                // sort key, so a section with GlobalOrder 0 and OrderNumber 3 sorts at 3000. A
                // section with no lessons gets an empty list, not null.
                curriculum.Add(new Infrastructures.DTO.Items.Training.CurriculumItem
                {
                    Type = "section",
                    Id = section.Id,
                    GlobalOrder = section.GlobalOrder > 0 ? section.GlobalOrder : section.OrderNumber * 1000,
                    Title = section.Title,
                    Description = section.Description,
                    OrderNumber = section.OrderNumber,
                    Lessons = lessonsBySection.GetValueOrDefault(section.Id, new List<Infrastructures.DTO.Items.Training.LessonItem>())
                });
            }

            // Add standalone lessons as curriculum items
            var standaloneLessons = allLessons.Where(l => l.IsStandalone).ToList();
            // Standalone entries use the lesson's GlobalOrder as stored, with no fallback, and
            // fill the lesson fields (LessonTitle, DisplayType and so on) instead of Title,
            // Description and Lessons.
            foreach (var lesson in standaloneLessons)
            {
                curriculum.Add(new Infrastructures.DTO.Items.Training.CurriculumItem
                {
                    Type = "standalone",
                    Id = lesson.Id,
                    GlobalOrder = lesson.GlobalOrder,
                    LessonTitle = lesson.Title,
                    DisplayType = (int)lesson.DisplayType,
                    DurationMinutes = lesson.DurationMinutes,
                    IsPreview = lesson.IsPreview,
                    MediaCount = lesson.MediaCount
                });
            }

            // Sort by GlobalOrder
            var sorted = curriculum.OrderBy(c => c.GlobalOrder).ThenBy(c => c.Id).ToList();

            // Entries with equal GlobalOrder are ordered by Id. For example, a section and a
            // standalone lesson that both sort at 2000 come out with the lower Id first.
            return Ok(sorted);
        }

        // ── SaveCurriculumOrder ──

        /// <summary>Lưu thứ tự curriculum (drag & drop)</summary>
        [HttpPost("SaveCurriculumOrder")]
        [Authorize(Roles = "Course.SaveCurriculumOrder")]
        public async Task<IActionResult> SaveCurriculumOrder(
            int courseId,
            [FromBody] List<Infrastructures.DTO.Items.Training.CurriculumOrderRequest> items)
        {
            // Separate sections and standalone lessons
            var sectionItems = items.Where(i => i.Type == "section").ToList();
            // Items whose Type is neither "section" nor "standalone" are silently ignored.
            var standaloneItems = items.Where(i => i.Type == "standalone").ToList();

            // Update global_order for sections
            foreach (var item in sectionItems)
            {
                // Each section is updated with its own awaited call, one after another, using the
                // GlobalOrder value the client sent.
                await _sectionService.UpdateGlobalOrder(item.Id, item.GlobalOrder);
            }

            // Update global_order for standalone lessons
            if (standaloneItems.Any())
            {
                // Only the relative order of the standalone lessons reaches the lesson service,
                // not their numeric GlobalOrder values. For example, {Id 7, GlobalOrder 3000} and
                // {Id 4, GlobalOrder 1500} become the list [4, 7].
                var standaloneIds = standaloneItems.OrderBy(i => i.GlobalOrder).Select(i => i.Id).ToList();
                await _lessonService.ReorderGlobal(courseId, standaloneIds.OrderBy(id =>
                    standaloneItems.First(s => s.Id == id).GlobalOrder).ToList());
            }

            // This success reply is returned once all the awaited service calls complete, whatever
            // those calls returned.
            return Ok(new { success = 1, message = "Đã lưu thứ tự curriculum." });
        }

        // ── GetCoursePermissions ──

        /// <summary>Lấy danh sách quyền của khóa học</summary>
        [HttpGet("GetCoursePermissions")]
        [Authorize(Roles = "Course.CreateOrUpdate")]
        public async Task<IActionResult> GetCoursePermissions(int courseId)
        {
            // Reading and updating course permissions are both gated by the Course.CreateOrUpdate
            // role, not by roles of their own.
            var result = await _courseService.GetCoursePermissions(courseId);
            return Ok(result);
        }

        // ── UpdateCoursePermissions ──

        /// <summary>Cập nhật quyền truy cập khóa học</summary>
        [HttpPost("UpdateCoursePermissions")]
        [Authorize(Roles = "Course.CreateOrUpdate")]
        public async Task<IActionResult> UpdateCoursePermissions(
            [FromBody] UpdateCoursePermissionsRequest request)
        {
            var result = await _courseService.UpdateCoursePermissions(
                request.CourseId,
                request.PermissionIds);
            return Ok(result);
        }
    }

    /// <summary>
    /// Request body for UpdateCoursePermissions: the course id plus the permission ids passed on to
    /// the course service.
    /// </summary>
    public class UpdateCoursePermissionsRequest
    {
        public int CourseId { get; set; }
        /// <summary>
        /// A body that omits PermissionIds binds to an empty list, so the service receives an empty
        /// collection rather than null.
        /// </summary>
        public List<int> PermissionIds { get; set; } = new();
    }
}

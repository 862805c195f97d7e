/*
 * Declares the course operations: table search, listing for a user id, single lookup,
 * create-or-update, delete, and reading or replacing the list of permission ids tied to a course.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Training;

namespace Soldevel.BackEnd.Infrastructures.Services.Training
{
    public interface ICourseService
    {
        Task<SmartTableResult<CourseItem>> Search(SmartTableParam param);
        Task<List<CourseItem>> GetAll(int userId);
        Task<CourseModel> GetById(int courseId);
        Task<CourseResult> CreateOrUpdate(CourseModel model);
        Task<BaseResult> Delete(int courseId);
        /// <summary>
        /// Returns permission ids as a flat int list, the same shape that UpdateCoursePermissions
        /// accepts as its replacement list.
        /// </summary>
        Task<List<int>> GetCoursePermissions(int courseId);
        Task<BaseResult> UpdateCoursePermissions(int courseId, List<int> permissionIds);
    }
}

/*
 * Declares lesson operations: reads by section and by course, lookup as an editable model or as a
 * detail item, create-or-update, delete, and two reorder operations.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Training;

namespace Soldevel.BackEnd.Infrastructures.Services.Training
{
    public interface ILessonService
    {
        Task<List<LessonItem>> GetBySectionId(int sectionId);
        Task<List<LessonItem>> GetByCourseId(int courseId);
        Task<List<LessonItem>> GetStandaloneByCourseId(int courseId);
        Task<List<LessonItem>> GetLessonItemsByCourseId(int courseId);
        /// <summary>
        /// Both single-lesson lookups return nullable types, so callers must handle a null result.
        /// </summary>
        Task<LessonModel?> GetById(int lessonId);
        Task<LessonDetailItem?> GetDetailById(int lessonId);
        Task<LessonResult> CreateOrUpdate(LessonModel model);
        Task<BaseResult> Delete(int lessonId);
        /// <summary>
        /// Reorder is scoped to one section id, while ReorderGlobal takes a course id; in both, the
        /// new order is carried by the sequence of lesson ids in the list.
        /// </summary>
        Task<BaseResult> Reorder(int sectionId, List<int> lessonIds);
        Task<BaseResult> ReorderGlobal(int courseId, List<int> lessonIds);
    }
}

/*
 * Converts training entities (courses, sections, lessons and lesson media) into list items and
 * edit models, and models back into entities. Each conversion is one call to the generic MapTo
 * extension, which runs the shared AutoMapperConfig.Mapper, so the field-by-field rules come from
 * that mapper's configuration. Only the course-to-item conversion does extra work after mapping:
 * it fills PermissionNames from the course's permission links.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Entity = Lada.Framework.Data.Domains.Training;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Training

        #region TrainingCourse

        /// <summary>
        /// Convert TrainingCourse entity to TrainingCourseItem
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Training.CourseItem ToItem(this Entity.TrainingCourse entity)
        {
            // The item is built by AutoMapper first, so the permission step below can overwrite
            // whatever PermissionNames the mapping produced.
            var item = entity.MapTo<Entity.TrainingCourse, Soldevel.BackEnd.Infrastructures.DTO.Items.Training.CourseItem>();

            // Map permission names
            if (entity.CoursePermissions != null && entity.CoursePermissions.Any())
            {
                // Links whose Permission is null are skipped instead of throwing. For example,
                // links to permissions named A, null and B give the list A, B. Names keep the
                // collection's order, and a name linked twice appears twice.
                item.PermissionNames = entity.CoursePermissions
                    .Where(cp => cp.Permission != null)
                    .Select(cp => cp.Permission.Name)
                    .ToList();
            }

            // When CoursePermissions is null or empty, PermissionNames is left exactly as the
            // mapper set it.
            return item;
        }

        /// <summary>
        /// Convert TrainingCourse entity to CourseModel
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Models.Training.CourseModel ToModel(this Entity.TrainingCourse entity)
        {
            // Unlike ToItem, this conversion adds nothing after AutoMapper, so the model's
            // contents depend wholly on the mapper configuration.
            return entity.MapTo<Entity.TrainingCourse, Soldevel.BackEnd.Infrastructures.DTO.Models.Training.CourseModel>();
        }

        /// <summary>
        /// Convert CourseModel to TrainingCourse entity
        /// </summary>
        public static Entity.TrainingCourse ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Training.CourseModel model)
        {
            // This builds a new TrainingCourse instance. The two-argument MapTo overload is the
            // one that maps onto an existing destination object.
            return model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Training.CourseModel, Entity.TrainingCourse>();
        }

        #endregion

        #region TrainingSection

        /// <summary>
        /// Convert TrainingSection entity to SectionItem
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Training.SectionItem ToItem(this Entity.TrainingSection entity)
        {
            // The section conversions are plain mapper calls with no extra logic.
            return entity.MapTo<Entity.TrainingSection, Soldevel.BackEnd.Infrastructures.DTO.Items.Training.SectionItem>();
        }

        /// <summary>
        /// Convert TrainingSection entity to SectionModel
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Models.Training.SectionModel ToModel(this Entity.TrainingSection entity)
        {
            return entity.MapTo<Entity.TrainingSection, Soldevel.BackEnd.Infrastructures.DTO.Models.Training.SectionModel>();
        }

        /// <summary>
        /// Convert SectionModel to TrainingSection entity
        /// </summary>
        public static Entity.TrainingSection ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Training.SectionModel model)
        {
            return model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Training.SectionModel, Entity.TrainingSection>();
        }

        #endregion

        #region TrainingLesson

        /// <summary>
        /// Convert TrainingLesson entity to LessonItem
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Training.LessonItem ToItem(this Entity.TrainingLesson entity)
        {
            // The lesson conversions are likewise plain mapper calls.
            return entity.MapTo<Entity.TrainingLesson, Soldevel.BackEnd.Infrastructures.DTO.Items.Training.LessonItem>();
        }

        /// <summary>
        /// Convert TrainingLesson entity to LessonModel
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Models.Training.LessonModel ToModel(this Entity.TrainingLesson entity)
        {
            return entity.MapTo<Entity.TrainingLesson, Soldevel.BackEnd.Infrastructures.DTO.Models.Training.LessonModel>();
        }

        /// <summary>
        /// Convert LessonModel to TrainingLesson entity
        /// </summary>
        public static Entity.TrainingLesson ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Training.LessonModel model)
        {
            return model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Training.LessonModel, Entity.TrainingLesson>();
        }

        #endregion

        #region TrainingLessonMedia

        /// <summary>
        /// Convert TrainingLessonMedia entity to LessonMediaItem
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Training.LessonMediaItem ToItem(this Entity.TrainingLessonMedia entity)
        {
            // Lesson media has only an entity-to-item conversion in this group, with no model or
            // entity mapping.
            return entity.MapTo<Entity.TrainingLessonMedia, Soldevel.BackEnd.Infrastructures.DTO.Items.Training.LessonMediaItem>();
        }

        #endregion

        #endregion
    }
}

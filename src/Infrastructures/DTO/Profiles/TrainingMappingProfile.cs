/*
 * Declares AutoMapper maps for the training hierarchy of courses, sections, lessons and lesson
 * media. Entity-to-item maps add computed counts for list views. The entity-to-model and
 * model-to-entity pairs carry form data by matching member names. Media has only an entity-to-item
 * map, so nothing in this profile maps a model back to a media entity.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Lada.Framework.Data.Domains.Training;
using AutoMapper;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// AutoMapper profile for Training entity-DTO mappings
/// </summary>
public class TrainingMappingProfile : Profile
{
    /// <summary>
    /// Counts treat null collections as empty. A course with two sections, one holding 3 lessons
    /// and one with a null Lessons list, gets SectionCount 2 and LessonCount 3. MediaCount skips
    /// items flagged IsDeleted, so 4 media with 1 deleted gives 3. Course CreatedTime becomes text
    /// in the dd/MM/yyyy HH:mm pattern, or an empty string when it has no value.
    /// </summary>
    public TrainingMappingProfile()
    {
        #region Course Mappings

        // TrainingCourse → CourseItem
        CreateMap<TrainingCourse, CourseItem>()
            .ForMember(dest => dest.SectionCount, opt => opt.MapFrom(src => src.Sections != null ? src.Sections.Count : 0))
            .ForMember(dest => dest.LessonCount, opt => opt.MapFrom(src => src.Sections != null ? src.Sections.Sum(s => s.Lessons != null ? s.Lessons.Count : 0) : 0))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src => src.CreatedTime.HasValue ? src.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""));

        // TrainingCourse → CourseModel
        CreateMap<TrainingCourse, CourseModel>();

        // CourseModel → TrainingCourse
        CreateMap<CourseModel, TrainingCourse>();

        #endregion

        #region Section Mappings

        // TrainingSection → SectionItem
        CreateMap<TrainingSection, SectionItem>()
            .ForMember(dest => dest.LessonCount, opt => opt.MapFrom(src => src.Lessons != null ? src.Lessons.Count : 0));

        // TrainingSection → SectionModel
        CreateMap<TrainingSection, SectionModel>();

        // SectionModel → TrainingSection
        CreateMap<SectionModel, TrainingSection>();

        #endregion

        #region Lesson Mappings

        // TrainingLesson → LessonItem
        CreateMap<TrainingLesson, LessonItem>()
            .ForMember(dest => dest.MediaCount, opt => opt.MapFrom(src => src.MediaItems != null ? src.MediaItems.Count(m => !m.IsDeleted) : 0));

        // TrainingLesson → LessonModel
        CreateMap<TrainingLesson, LessonModel>()
            .ForMember(dest => dest.SectionId, opt => opt.MapFrom(src => src.SectionId));

        // LessonModel → TrainingLesson
        CreateMap<LessonModel, TrainingLesson>()
            .ForMember(dest => dest.SectionId, opt => opt.MapFrom(src => src.SectionId));

        #endregion

        #region Media Mappings

        // TrainingLessonMedia → LessonMediaItem
        CreateMap<TrainingLessonMedia, LessonMediaItem>();

        #endregion
    }
}

/*
 * Reads, creates, updates, deletes and reorders training lessons through one injected
 * TrainingLesson repository. Lessons carry two orderings: OrderNumber within a section and
 * GlobalOrder across a course. A lesson whose SectionId is null belongs directly to its course.
 * The list queries skip rows with IsDeleted set, while GetById and Delete look lessons up by id
 * alone. CreateOrUpdate fills in the next free order numbers on insert, and the two reorder
 * methods rewrite them from a caller-supplied id list.
 */
using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Training;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Training;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Training;

public class LessonService : ILessonService
{
    /// <summary>
    /// The only data source; every method here builds its query from this repository.
    /// </summary>
    private readonly IRepository<TrainingLesson> _lessonRepository;

    public LessonService(IRepository<TrainingLesson> lessonRepository)
    {
        _lessonRepository = lessonRepository;
    }

    /// <summary>
    /// Media items are eagerly loaded so that ToItem has them when mapping each lesson.
    /// </summary>
    public async Task<List<LessonItem>> GetBySectionId(int sectionId)
    {
        var entities = await _lessonRepository.Query()
            .Include(l => l.MediaItems)
            .Where(l => l.SectionId == sectionId && !l.IsDeleted)
            .OrderBy(l => l.OrderNumber)
            .ToListAsync();

        return entities.Select(l => l.ToItem()).ToList();
    }

    public async Task<List<LessonItem>> GetByCourseId(int courseId)
    {
        var entities = await _lessonRepository.Query()
            .Include(l => l.MediaItems)
            .Where(l => l.CourseId == courseId && !l.IsDeleted)
            .OrderBy(l => l.GlobalOrder)
            .ToListAsync();

        return entities.Select(l => l.ToItem()).ToList();
    }

    /// <summary>
    /// Standalone means the lesson has no section (SectionId is null), so only lessons attached
    /// directly to the course are returned.
    /// </summary>
    public async Task<List<LessonItem>> GetStandaloneByCourseId(int courseId)
    {
        var entities = await _lessonRepository.Query()
            .Include(l => l.MediaItems)
            .Where(l => l.CourseId == courseId && l.SectionId == null && !l.IsDeleted)
            .OrderBy(l => l.GlobalOrder)
            .ToListAsync();

        return entities.Select(l => l.ToItem()).ToList();
    }

    /// <summary>
    /// The projection runs in the database and loads no media entities. MediaCount counts only
    /// non-deleted media, and LessonItem fields not listed here keep their defaults.
    /// </summary>
    public async Task<List<LessonItem>> GetLessonItemsByCourseId(int courseId)
    {
        var items = await _lessonRepository.Query()
            .Where(l => l.CourseId == courseId && !l.IsDeleted)
            .OrderBy(l => l.GlobalOrder)
            .Select(l => new LessonItem
            {
                Id = l.Id,
                SectionId = l.SectionId,
                CourseId = l.CourseId,
                GlobalOrder = l.GlobalOrder,
                Title = l.Title,
                Description = l.Description,
                DisplayType = l.DisplayType,
                DurationMinutes = l.DurationMinutes,
                OrderNumber = l.OrderNumber,
                IsPreview = l.IsPreview,
                MediaCount = l.MediaItems.Count(m => !m.IsDeleted)
            })
            .ToListAsync();

        return items;
    }

    public async Task<LessonModel?> GetById(int lessonId)
    {
        var entity = await _lessonRepository.Query()
            .FirstOrDefaultAsync(l => l.Id == lessonId);

        // Returns null when no lesson has this id; there is no IsDeleted filter, so a deleted
        // lesson is still returned.
        return entity?.ToModel();
    }

    public async Task<LessonDetailItem?> GetDetailById(int lessonId)
    {
        var entity = await _lessonRepository.Query()
            .Include(l => l.Section)
                .ThenInclude(s => s!.Course)
            .Include(l => l.Course)
            .Include(l => l.MediaItems.Where(m => !m.IsDeleted).OrderBy(m => m.OrderNumber))
            .FirstOrDefaultAsync(l => l.Id == lessonId);

        if (entity == null) return null;

        // The title of the section's course wins, then the lesson's own course, else an empty
        // string.
        var courseTitle = entity.Section?.Course?.Title ?? entity.Course?.Title ?? "";
        // For a sectioned lesson the section's CourseId is preferred, falling back to the lesson's
        // own CourseId when the section did not load.
        var courseId = entity.SectionId != null ? entity.Section?.CourseId ?? entity.CourseId : entity.CourseId;

        return new LessonDetailItem
        {
            Id = entity.Id,
            SectionId = entity.SectionId,
            SectionTitle = entity.Section?.Title ?? "",
            CourseId = courseId,
            CourseTitle = courseTitle,
            GlobalOrder = entity.GlobalOrder,
            Title = entity.Title,
            Description = entity.Description,
            Content = entity.Content,
            DisplayType = entity.DisplayType,
            DurationMinutes = entity.DurationMinutes,
            OrderNumber = entity.OrderNumber,
            IsPreview = entity.IsPreview,
            InstructorNotes = entity.InstructorNotes,
            MediaItems = entity.MediaItems?.Select(m => m.ToItem()).ToList() ?? new List<LessonMediaItem>()
        };
    }

    public async Task<LessonResult> CreateOrUpdate(LessonModel model)
    {
        var result = new LessonResult();

        var entity = model.ToEntity();
        // The update branch later copies UpdatedTime, UpdatedBy and UpdatedByUserName from the
        // entity returned here.
        entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

        // An Id above zero means update; zero or a negative Id means insert.
        if (entity.Id > 0)
        {
            var existing = await _lessonRepository.Query()
                .FirstOrDefaultAsync(l => l.Id == entity.Id);

            if (existing == null)
            {
                result.Result = Lada.Framework.DTO.Result.NotFound;
                result.Message = "Không tìm thấy bài giảng.";
                return result;
            }

            // Only these fields are copied onto the tracked row. GlobalOrder, IsDeleted and
            // creation fields keep their stored values on update.
            existing.SectionId = entity.SectionId;
            existing.CourseId = entity.CourseId;
            existing.Title = entity.Title;
            existing.Description = entity.Description;
            existing.Content = entity.Content;
            existing.DisplayType = entity.DisplayType;
            existing.DurationMinutes = entity.DurationMinutes;
            existing.OrderNumber = entity.OrderNumber;
            existing.IsPreview = entity.IsPreview;
            existing.InstructorNotes = entity.InstructorNotes;
            existing.UpdatedTime = entity.UpdatedTime;
            existing.UpdatedBy = entity.UpdatedBy;
            existing.UpdatedByUserName = entity.UpdatedByUserName;

            await _lessonRepository.UpdateAsync(existing);
            result.Id = existing.Id;
            result.Message = "Cập nhật bài giảng thành công.";
        }
        else
        {
            // Appends the lesson to its section. For example, with orders 1, 2 and 5 the max is 5,
            // so the new lesson gets 6. In an empty section MaxAsync yields null, which becomes 0,
            // so the lesson gets 1. A standalone lesson keeps its given OrderNumber.
            if (entity.SectionId != null && entity.OrderNumber <= 0)
            {
                var maxOrder = await _lessonRepository.Query()
                    .Where(l => l.SectionId == entity.SectionId && !l.IsDeleted)
                    .MaxAsync(l => (int?)l.OrderNumber) ?? 0;
                entity.OrderNumber = maxOrder + 1;
            }

            // Same append rule for the course-wide order, counting all non-deleted lessons of the
            // course, sectioned or not.
            if (entity.GlobalOrder <= 0)
            {
                var maxGlobalOrder = await _lessonRepository.Query()
                    .Where(l => l.CourseId == entity.CourseId && !l.IsDeleted)
                    .MaxAsync(l => (int?)l.GlobalOrder) ?? 0;
                entity.GlobalOrder = maxGlobalOrder + 1;
            }

            await _lessonRepository.InsertAsync(entity);
            // Read after InsertAsync so that any key assigned by the insert is reported back.
            result.Id = entity.Id;
            result.Message = "Tạo bài giảng thành công.";
        }

        return result;
    }

    public async Task<BaseResult> Delete(int lessonId)
    {
        var result = new BaseResult();
        var entity = await _lessonRepository.Query()
            .FirstOrDefaultAsync(l => l.Id == lessonId);

        if (entity == null)
        {
            result.Result = Lada.Framework.DTO.Result.NotFound;
            result.Message = "Không tìm thấy bài giảng.";
            return result;
        }

        // The lookup ignores IsDeleted, so a lesson already marked deleted is still found and
        // passed here again.
        await _lessonRepository.DeleteAsync(entity);
        result.Message = "Xóa bài giảng thành công.";
        return result;
    }

    public async Task<BaseResult> Reorder(int sectionId, List<int> lessonIds)
    {
        var result = new BaseResult();
        var lessons = await _lessonRepository.Query()
            .Where(l => l.SectionId == sectionId && !l.IsDeleted)
            .ToListAsync();

        // A lesson's position in lessonIds becomes its 1-based OrderNumber. For example, [7, 3]
        // gives lesson 7 order 1 and lesson 3 order 2. Ids not in this section are skipped without
        // error, unlisted lessons keep their old number, and a repeated id ends with its last
        // position.
        for (int i = 0; i < lessonIds.Count; i++)
        {
            var lesson = lessons.FirstOrDefault(l => l.Id == lessonIds[i]);
            if (lesson != null)
            {
                lesson.OrderNumber = i + 1;
            }
        }

        // Every loaded lesson is passed to UpdateAsync, including those whose order did not
        // change.
        await _lessonRepository.UpdateAsync(lessons);
        result.Message = "Sắp xếp lại thành công.";
        return result;
    }

    public async Task<BaseResult> ReorderGlobal(int courseId, List<int> lessonIds)
    {
        var result = new BaseResult();
        var lessons = await _lessonRepository.Query()
            .Where(l => l.CourseId == courseId && !l.IsDeleted)
            .ToListAsync();

        // Same rule applied to GlobalOrder over every non-deleted lesson of the course, standalone
        // and sectioned alike.
        for (int i = 0; i < lessonIds.Count; i++)
        {
            var lesson = lessons.FirstOrDefault(l => l.Id == lessonIds[i]);
            if (lesson != null)
            {
                lesson.GlobalOrder = i + 1;
            }
        }

        await _lessonRepository.UpdateAsync(lessons);
        result.Message = "Sắp xếp toàn cục thành công.";
        return result;
    }
}

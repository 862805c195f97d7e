/*
 * Reads and writes course sections through a single repository. Reads of a course's sections skip
 * rows marked deleted, sort by OrderNumber and count each section's live lessons within the same
 * query. CreateOrUpdate chooses between update and insert from the model's Id, and a new section
 * given no order is placed after the last live one. Reorder rewrites the per-course OrderNumber
 * from a list of ids, while UpdateGlobalOrder sets the separate GlobalOrder field of one section.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Training;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Training;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Training
{
    public class SectionService : ISectionService
    {
        private readonly IRepository<TrainingSection> _sectionRepository;

        public SectionService(IRepository<TrainingSection> sectionRepository)
        {
            _sectionRepository = sectionRepository;
        }

        public async Task<List<SectionItem>> GetByCourseId(int courseId)
        {
            // The projection runs in the query, so LessonCount is worked out per section without
            // loading the lessons themselves, and deleted lessons are not counted.
            var sections = await _sectionRepository.Query()
                .Where(s => s.CourseId == courseId && !s.IsDeleted)
                .OrderBy(s => s.OrderNumber)
                .Select(s => new SectionItem
                {
                    Id = s.Id,
                    CourseId = s.CourseId,
                    Title = s.Title,
                    Description = s.Description,
                    OrderNumber = s.OrderNumber,
                    GlobalOrder = s.GlobalOrder,
                    LessonCount = s.Lessons.Count(l => !l.IsDeleted)
                })
                .ToListAsync();

            return sections;
        }

        public async Task<SectionModel?> GetById(int sectionId)
        {
            // Unlike GetByCourseId, this does not filter on IsDeleted, so a section marked deleted
            // is still returned.
            var entity = await _sectionRepository.Query().FirstOrDefaultAsync(s => s.Id == sectionId);
            if (entity == null) return null;
            return entity.ToModel();
        }

        public async Task<SectionResult> CreateOrUpdate(SectionModel model)
        {
            var result = new SectionResult();
            var entity = MappingExtensions.ToEntity(model);
            // Audit fields are stamped from the model's UpdatedBy and UpdatedByUserName before the
            // update-or-insert choice, so both paths carry them.
            entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

            if (entity.Id > 0)
            {
                var existing = await _sectionRepository.Query().FirstOrDefaultAsync(s => s.Id == entity.Id);
                if (existing == null)
                {
                    result.Result = Result.ERROR;
                    result.Message = "Không tìm thấy section.";
                    return result;
                }

                // Only these fields are copied onto the loaded row, so CourseId and GlobalOrder
                // keep their stored values. OrderNumber is taken as given, with no automatic
                // numbering on update, so a 0 is stored as 0.
                existing.Title = entity.Title;
                existing.Description = entity.Description;
                existing.OrderNumber = entity.OrderNumber;
                existing.UpdatedTime = entity.UpdatedTime;
                existing.UpdatedBy = entity.UpdatedBy;
                existing.UpdatedByUserName = entity.UpdatedByUserName;

                await _sectionRepository.UpdateAsync(existing);
                result.Id = existing.Id;
                result.Message = "Cập nhật section thành công.";
            }
            else
            {
                // Auto order number if not specified
                if (entity.OrderNumber <= 0)
                {
                    // Takes the highest order among the course's live sections, and an empty
                    // course gives null, which becomes 1; with orders 1 and 3, the new section
                    // gets 4.
                    var maxOrder = await _sectionRepository.Query()
                        .Where(s => s.CourseId == entity.CourseId && !s.IsDeleted)
                        .MaxAsync(s => (int?)s.OrderNumber);
                    entity.OrderNumber = (maxOrder ?? 0) + 1;
                }

                await _sectionRepository.InsertAsync(entity);
                result.Id = entity.Id;
                result.Message = "Tạo section thành công.";
            }

            return result;
        }

        public async Task<BaseResult> Delete(int sectionId)
        {
            var result = new BaseResult();
            var entity = await _sectionRepository.Query().FirstOrDefaultAsync(s => s.Id == sectionId);
            if (entity == null)
            {
                result.Result = Result.ERROR;
                result.Message = "Không tìm thấy section.";
                return result;
            }

            await _sectionRepository.DeleteAsync(entity);
            result.Message = "Xóa section thành công.";
            return result;
        }

        public async Task<BaseResult> Reorder(int courseId, List<int> sectionIds)
        {
            var result = new BaseResult();
            var sections = await _sectionRepository.Query()
                .Where(s => s.CourseId == courseId && !s.IsDeleted)
                .ToListAsync();

            // Positions in sectionIds become OrderNumber values starting at 1. Ids of other
            // courses or of deleted sections are skipped, and sections not listed keep their old
            // numbers; for sectionIds [12, 9, 4], section 12 gets 1, section 9 gets 2 and section
            // 4 gets 3.
            for (int i = 0; i < sectionIds.Count; i++)
            {
                var section = sections.FirstOrDefault(s => s.Id == sectionIds[i]);
                if (section != null)
                {
                    section.OrderNumber = i + 1;
                }
            }

            await _sectionRepository.UpdateAsync(sections);
            result.Message = "Sắp xếp lại thành công.";
            return result;
        }

        public async Task<BaseResult> UpdateGlobalOrder(int sectionId, int globalOrder)
        {
            var result = new BaseResult();
            var section = await _sectionRepository.Query().FirstOrDefaultAsync(s => s.Id == sectionId);
            if (section == null)
            {
                result.Result = Result.ERROR;
                result.Message = "Không tìm thấy section.";
                return result;
            }

            // GlobalOrder is set as given, without a range check or any shifting of other
            // sections, and OrderNumber is left unchanged.
            section.GlobalOrder = globalOrder;
            await _sectionRepository.UpdateAsync(section);
            result.Message = "Cập nhật thứ tự thành công.";
            return result;
        }
    }
}

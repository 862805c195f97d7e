/*
 * Declares course section operations: listing by course, lookup, create-or-update, delete,
 * reordering within a course from an ordered id list, and setting one section's global order
 * value.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Training;

namespace Soldevel.BackEnd.Infrastructures.Services.Training
{
    public interface ISectionService
    {
        Task<List<SectionItem>> GetByCourseId(int courseId);
        Task<SectionModel?> GetById(int sectionId);
        Task<SectionResult> CreateOrUpdate(SectionModel model);
        Task<BaseResult> Delete(int sectionId);
        Task<BaseResult> Reorder(int courseId, List<int> sectionIds);
        /// <summary>
        /// Unlike Reorder, this sets a single int on one section rather than an order for the whole
        /// course.
        /// </summary>
        Task<BaseResult> UpdateGlobalOrder(int sectionId, int globalOrder);
    }
}

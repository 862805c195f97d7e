/*
 * Declares async statistics calls for one post: a summary, a paged people table shaped by a query,
 * and an export file, each given the acting caller and wrapped in an outcome type.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    public interface IInternalNewsStatsService
    {
        Task<InternalNewsStatsOutcome<InternalNewsStatsItem>> GetAsync(int postId, InternalNewsActor actor);

        Task<InternalNewsStatsOutcome<SmartTableResult<InternalNewsStatsPersonItem>>> PeopleAsync(
            int postId,
            InternalNewsStatsPeopleQuery query,
            InternalNewsActor actor);

        Task<InternalNewsStatsOutcome<InternalNewsStatsFile>> ExportAsync(int postId, InternalNewsActor actor);
    }
}

/*
 * Declares how content run log entries are appended on behalf of a ContentActor and read back,
 * either as a limited recent set or by id.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public interface IContentRunLogService
{
    Task<ContentStoreResult<ContentRunLogItem>> Append(ContentRunLogModel model, ContentActor actor);
    Task<List<ContentRunLogItem>> Recent(int limit);
    Task<ContentRunLogItem> GetById(int id);
}

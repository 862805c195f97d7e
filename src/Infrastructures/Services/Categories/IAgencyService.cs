/*
 * Manages agencies. It covers search (optionally limited to a list of agency ids), create or
 * update, fetch by id, delete on behalf of the current user and status change. It also covers tree
 * and autocomplete lookups by keyword, a coverage model, and expanding one agency id into itself
 * plus its descendants.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories;

public interface IAgencyService
{
    Task<SmartTableResult<AgencyItem>> Search(SmartTableParam param, List<int>? agencyIds = null);

    Task<AgencyResult> CreateOrUpdate(AgencyModel model);

    /// <summary>
    /// Returns null-able AgencyModel, so callers must handle a missing agency.
    /// </summary>
    Task<AgencyModel?> GetById(int id);

    Task<BaseResult> Delete(int id, CurrentUser currentUser);

    Task<BaseResult> UpdateStatus(AgencyStatusModel agencyStatusModel);
    Task<List<AgencyTreeItem>> GetTree(string? keyword);
    Task<List<AgencyItem>> AutoComplete(string? keyword);
    Task<AgencyCoverageModel> GetCoverageModel(int agencyId);
    /// <summary>
    /// Returns the agency's own id together with its descendants' ids, the kind of list Search
    /// accepts as agencyIds.
    /// </summary>
    Task<List<int>> GetAgencyWithDescendantIdsAsync(int agencyId);
}

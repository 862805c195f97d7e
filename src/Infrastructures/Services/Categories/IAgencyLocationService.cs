/*
 * Reads an agency's coverage and edits it by adding or removing locations, both edits taking the
 * same AddLocationsToAgencyModel. Available locations come back as a tree for an agency, with
 * parentId defaulting to 0.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories;

public interface IAgencyLocationService
{
    Task<AgencyCoverageModel> GetAgencyCoverage(int agencyId);
    Task<BaseResult> AddLocationToAgency(AddLocationsToAgencyModel model);
    Task<BaseResult> RemoveLocationFromAgency(AddLocationsToAgencyModel model);
    Task<List<LocationTreeItem>> GetAvailableLocationsTree(int agencyId, int parentId = 0);
}

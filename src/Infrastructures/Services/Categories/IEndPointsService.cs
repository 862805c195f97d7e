/*
 * Manages endpoint records: search, create or update, fetch as a nullable edit model or as an
 * item, delete, and auto-generate. Delete and auto-generate take the current user.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories;

public interface IEndPointsService
{
    Task<SmartTableResult<EndPointsItem>> Search(SmartTableParam param);

    Task<EndpointsResult> CreateOrUpdate(EndPointsModel model);

    Task<EndPointsModel?> GetById(int id);

    Task<BaseResult> Delete(int id, CurrentUser currentUser);

    /// <summary>
    /// Takes only the current user and no input data.
    /// </summary>
    Task<BaseResult> AutoGenerate(CurrentUser currentUser);
    /// <summary>
    /// Returns a non-nullable EndPointsItem, whereas GetById returns a nullable EndPointsModel.
    /// </summary>
    Task<EndPointsItem> GetEndPoints(int id);
}

/*
 * Declares the main truck operations, grouped by region: truck CRUD and search, truck
 * specifications and their attributes, maintenance records, attributes and links, and truck
 * suggestions. Maintenance record and link methods take a MaintenanceAgencyScope, while the
 * specification methods and both attribute sets do not.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckService
    {
        #region Truck CRUD

        Task<BaseResult> CreateOrUpdate(TruckModel param);
        Task<List<TruckMediaItem>> GetTruckMediaAsync(int truckId);
        Task<BaseResult> Delete(int id);
        Task<TruckResult> GetByIds(KeyModels<int> param);
        /// <summary>
        /// GetTruckByAgencyId takes a single agency id, GetTruckByAgencyIds a list; both return a
        /// TruckResult.
        /// </summary>
        Task<TruckResult> GetTruckByAgencyId(int param);
        Task<TruckResult> GetTruckByAgencyIds(List<int> agencyIds);
        /// <summary>
        /// agencyIds is optional and defaults to null.
        /// </summary>
        Task<SmartTableResult<TruckItem>> Search(SmartTableParam param, List<int>? agencyIds = null);
        /// <summary>
        /// Returns only a BaseResult, with no typed history payload in the signature.
        /// </summary>
        Task<BaseResult> GetTruckActivityHistory(int truckId);
        /// <summary>
        /// Takes a truck id and an int odometer value.
        /// </summary>
        Task<BaseResult> UpdateLastRefillOdo(int truckId, int odoValue);
        /// <summary>
        /// Returns a nullable item, so callers must handle null.
        /// </summary>
        Task<TruckItem?> GetById(int truckId);
        #endregion

        #region Truck Specification

        Task<TruckSpecificationResult> TruckSpecByIds(KeyModels<int> param);
        Task<BaseResult> TruckSpecCreateOrUpdate(TruckSpecificationModel param);
        /// <summary>
        /// Takes the full specification model rather than an id, as the attribute delete takes its
        /// model.
        /// </summary>
        Task<BaseResult> TruckSpecDelete(TruckSpecificationModel param);
        Task<SmartTableResult<TruckSpecificationItem>> TruckSpecSearch(SmartTableParam param);
        /// <summary>
        /// TruckSpecGetAll takes a specification model as its parameter, while TruckSpecAttrGetAll
        /// takes none.
        /// </summary>
        Task<TruckSpecificationResult> TruckSpecGetAll(TruckSpecificationModel param);
        Task<TruckSpecAttributeResult> TruckSpecAttrGetAll();
        Task<SmartTableResult<TruckSpecAttributeItem>> TruckSpecAttrSearch(SmartTableParam param);
        Task<BaseResult> TruckSpecAttrCreateOrUpdate(TruckSpecAttributeModel param);
        Task<BaseResult> TruckSpecAttrDelete(TruckSpecAttributeModel param);

        #endregion

        #region Truck Maintenance

        /// <summary>
        /// Maintenance record reads and writes take a MaintenanceAgencyScope as their second
        /// parameter.
        /// </summary>
        Task<TruckMaintenanceResult> TruckMaintByIds(
            KeyModels<int> param,
            MaintenanceAgencyScope scope);

        Task<SmartTableResult<TruckMaintenanceItem>> TruckMaintSearch(
            SmartTableParam param,
            MaintenanceAgencyScope scope);

        Task<BaseResult> TruckMaintCreateOrUpdate(
            TruckMaintenanceModel param,
            MaintenanceAgencyScope scope);

        Task<BaseResult> TruckMaintDelete(
            TruckMaintenanceModel param,
            MaintenanceAgencyScope scope);

        /// <summary>
        /// Maintenance attribute methods take no scope.
        /// </summary>
        Task<TruckMaintAttributeResult> TruckMaintAttrGetAll();
        Task<SmartTableResult<TruckMaintAttributeItem>> TruckMaintAttrSearch(SmartTableParam param);
        Task<BaseResult> TruckMaintAttrCreateOrUpdate(TruckMaintAttributeModel param);
        Task<BaseResult> TruckMaintAttrDelete(TruckMaintAttributeModel param);

        /// <summary>
        /// Link listing takes a link model and a scope and returns a TruckMaintLinkResult.
        /// </summary>
        Task<TruckMaintLinkResult> TruckMaintLinkGetAll(
            TruckMaintLinkModel param,
            MaintenanceAgencyScope scope);

        #endregion

        #region Suggestions

        /// <summary>
        /// Suggests trucks from a free-text keyword, returning option items.
        /// </summary>
        Task<List<TruckOptionItem>> SugTruck(string keyword);

        #endregion
    }
}

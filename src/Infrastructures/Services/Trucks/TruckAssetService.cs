/*
 * Reads, creates, updates and deletes TruckAsset rows through the injected repository, and reports
 * the outcome in a result object. Each method starts from an OK result. It switches that result to
 * Error with a message when an input id is not positive or no matching row is found.
 * CreateOrUpdate chooses between update and insert by whether the model's Id is positive, and both
 * branches require a positive TruckId. Only the insert path catches exceptions, reporting them as
 * Exception with the exception's message.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public class TruckAssetService : ITruckAssetService
    {
        private readonly IRepository<Truck> _truckRepository;
        private readonly IRepository<TruckActivity> _truckActivityRepository;
        private readonly IRepository<TruckAsset> _truckAssetRepository;
        private readonly IRepository<TruckSpecAttribute> _truckSpecAttributeRepository;
        private readonly IRepository<TruckMaintAttribute> _truckMaintAttributeRepository;
        private readonly IRepository<TruckMaintenance> _truckMaintenanceRepository;
        private readonly IRepository<TruckSpecification> _truckSpecificationRepository;
        public TruckAssetService(IRepository<Truck> truckRepository, IRepository<TruckActivity> truckActivityRepository, IRepository<TruckAsset> truckAssetRepository, IRepository<TruckSpecAttribute> truckSpecAttributeRepository, IRepository<TruckMaintAttribute> truckMaintAttributeRepository, IRepository<TruckMaintenance> truckMaintenanceRepository, IRepository<TruckSpecification> truckSpecificationRepository)
        {
            _truckRepository = truckRepository;
            _truckActivityRepository = truckActivityRepository;
            _truckAssetRepository = truckAssetRepository;
            _truckSpecAttributeRepository = truckSpecAttributeRepository;
            _truckMaintAttributeRepository = truckMaintAttributeRepository;
            _truckMaintenanceRepository = truckMaintenanceRepository;
            _truckSpecificationRepository = truckSpecificationRepository;
        }
        /// <summary>
        /// Loads every asset whose Id is in param.Ids in one query, with Contains becoming a
        /// set-membership filter in the database. Ids with no match are dropped: for Ids {3, 7, 99}
        /// where only 3 and 7 exist, two items come back with OK. An empty Ids list skips the
        /// database entirely and returns Error.
        /// </summary>
        public async Task<TruckAssetResult> GetByIds(KeyModels<int> param)
        {
            var result = new TruckAssetResult()
            {
                Result = Result.OK
            };
            // param.Ids must not be null here, since Any() is called on it directly.
            if (param.Ids.Any())
            {
                var items = await _truckAssetRepository.Query().Where(x => param.Ids.Contains(x.Id)).ToListAsync();
                // ToListAsync gives an empty list rather than null when nothing matches, so the
                // Any() check is what selects the Error branch.
                if(items != null && items.Any())
                {
                    result.Items = items.ToItem();
                    result.Result = Result.OK;
                }
                else
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy tài sản xe tải nào";
                }
            }
            else
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy tài sản xe tải nào";
            }
            return result;
        }

        /// <summary>
        /// A positive param.Id means update an existing asset, while zero or negative means insert
        /// a new one built by param.ToEntity(). For example, Id 0 with TruckId 5 inserts, and Id 12
        /// with TruckId 0 returns Error before any database call.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdate(TruckAssetModel param)
        {
            BaseResult result = new BaseResult() { Result = Result.OK };
            if(param.Id > 0)
            {
                if (param.TruckId > 0)
                {
                    // The update copies only LifeCycle, UnitPrice, Quantity and Name, so TruckId
                    // and every other stored field keep their current values.
                    var truckAssetInfo = await _truckAssetRepository.GetByIdAsync(param.Id);
                    if (truckAssetInfo != null)
                    {
                        truckAssetInfo.LifeCycle = param.LifeCycle;
                        truckAssetInfo.UnitPrice = param.UnitPrice;
                        truckAssetInfo.Quantity = param.Quantity;
                        truckAssetInfo.Name = param.Name;
                        // The entity is reassigned from UpdateCommonInt's return value, and that
                        // returned object is what UpdateAsync saves.
                        truckAssetInfo = truckAssetInfo.UpdateCommonInt(updatedBy: param.UpdatedBy, updatedByUserName: param.UpdatedByUserName);
                        // Exceptions from UpdateAsync are not caught in this branch, so they
                        // propagate to the caller.
                        var saveResult = await _truckAssetRepository.UpdateAsync(truckAssetInfo);
                        if (saveResult > 0)
                        {
                            result.Result = Result.OK;
                        }
                    }
                    else
                    {
                        result.Result = Result.Error;
                        result.Message = "Không tìm thấy tài sản xe tải nào";
                    }
                }
                else
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy xe tải nào";
                }
               
            }
            else
            {
                if(param.TruckId > 0)
                {
                    // The insert branch applies the same UpdateCommonInt call as the update branch
                    // before saving.
                    var entity = param.ToEntity();
                    entity = entity.UpdateCommonInt(updatedBy: param.UpdatedBy, updatedByUserName: param.UpdatedByUserName);
                    try
                    {
                        var saveResult = await _truckAssetRepository.InsertAsync(entity);
                        if (saveResult > 0)
                        {
                            result.Result = Result.OK;
                        }
                    }
                    catch (Exception ex) {
                        result.Result = Result.Exception;
                        result.Message = ex.Message;
                    }
                }
                else
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy xe tải nào";
                }
            }
            return result;
        }
        /// <summary>
        /// Removes the asset whose Id is param.Id after loading it, so DeleteAsync is only called
        /// with an existing entity. A non-positive Id and a missing row both return Error with the
        /// same message.
        /// </summary>
        public async Task<BaseResult> Delete(TruckModel param)
        {
            BaseResult result = new BaseResult() { Result = Result.OK };
            if (param.Id > 0)
            {
                var truckAssetInfo = await _truckAssetRepository.GetByIdAsync(param.Id);
                if (truckAssetInfo != null)
                {
                    var saveResult = await _truckAssetRepository.DeleteAsync(truckAssetInfo);
                    if (saveResult > 0)
                    {
                        result.Result = Result.OK;
                    }
                }
                else
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy tài sản xe tải nào";
                }
            }
            else
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy tài sản xe tải nào";
            }
            return result;
        }
    }
}

/*
 * Reads trucks by a list of ids, by one agency or by several agencies, and creates or updates a
 * single truck. The three readers share one path: query trucks, map them to items, collect the
 * distinct current-driver ids, load those users in a second query, and copy each matching driver's
 * user name and full name onto the item. Each result starts as Success and turns into Error with
 * the same not-found message when the input is empty or no truck matches. After a truck is saved,
 * its media are handled. The last three public methods forward to async helpers of the same class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public partial class TruckService : ITruckService
    {
        /// <summary>
        /// The repositories and services are readonly and are set only in the constructor, so every
        /// method of the class works against the same injected instances.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Trucks.Truck> _truckRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Categories.Agency> _agencyRepository;
        private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepository;
        private readonly IRepository<TruckActivity> _truckActivityRepository;
        private readonly IRepository<TruckActivityMedia> _truckActivityMediaRepository;
        private readonly IRepository<Media> _mediaRepository;
        private readonly IRepository<TruckAsset> _truckAssetRepository;
        private readonly IRepository<TruckSpecAttribute> _truckSpecAttributeRepository;
        private readonly IRepository<TruckMaintAttribute> _truckMaintAttributeRepository;
        private readonly IRepository<TruckMaintenance> _truckMaintenanceRepository;
        private readonly IRepository<TruckMaintLink> _truckMaintLinkRepository;
        private readonly IRepository<TruckSpecification> _truckSpecificationRepository;
        private readonly IRepository<TruckMedia> _truckMediaRepository;
        private readonly IUnifiedMediaService _unifiedMediaService;
        private readonly IComponentMaintenanceSyncService _componentMaintenanceSyncService;
        private readonly IRepository<TruckComponent> _truckComponentRepository;
        private readonly IRepository<TruckMaintenanceMedia> _truckMaintenanceMediaRepository;
        private readonly ILogger<TruckService> _logger;

        public TruckService(
            IRepository<Lada.Framework.Data.Domains.Categories.Agency> agencyRepository,
            IUserRepository<Lada.Framework.Data.Domains.Identity.User> userRepository, IRepository<Lada.Framework.Data.Domains.Trucks.Truck> truckRepository, IRepository<TruckActivity> truckActivityRepository, IRepository<TruckActivityMedia> truckActivityMediaRepository, IRepository<Media> mediaRepository, IRepository<TruckAsset> truckAssetRepository, IRepository<TruckSpecAttribute> truckSpecAttributeRepository, IRepository<TruckMaintAttribute> truckMaintAttributeRepository, IRepository<TruckMaintenance> truckMaintenanceRepository, IRepository<TruckMaintLink> truckMaintLinkRepository, IRepository<TruckSpecification> truckSpecificationRepository, IRepository<TruckMedia> truckMediaRepository, IUnifiedMediaService unifiedMediaService, IComponentMaintenanceSyncService componentMaintenanceSyncService, IRepository<TruckComponent> truckComponentRepository, IRepository<TruckMaintenanceMedia> truckMaintenanceMediaRepository, ILogger<TruckService> logger = null)
        {
            _userRepository = userRepository;
            _agencyRepository = agencyRepository;
            _truckRepository = truckRepository;
            _truckActivityRepository = truckActivityRepository;
            _truckActivityMediaRepository = truckActivityMediaRepository;
            _mediaRepository = mediaRepository;
            _truckAssetRepository = truckAssetRepository;
            _truckSpecAttributeRepository = truckSpecAttributeRepository;
            _truckMaintAttributeRepository = truckMaintAttributeRepository;
            _truckMaintenanceRepository = truckMaintenanceRepository;
            _truckSpecificationRepository = truckSpecificationRepository;
            _truckMaintLinkRepository = truckMaintLinkRepository;
            _truckMediaRepository = truckMediaRepository;
            _unifiedMediaService = unifiedMediaService;
            _componentMaintenanceSyncService = componentMaintenanceSyncService;
            _truckComponentRepository = truckComponentRepository;
            _truckMaintenanceMediaRepository = truckMaintenanceMediaRepository;
            // The logger parameter is optional. A missing logger becomes the no-op NullLogger, so
            // code can call _logger without checking it for null.
            _logger = logger ?? NullLogger<TruckService>.Instance;
        }

        /// <summary>
        /// Ids must not be null, because LINQ Any throws on a null source. An empty list returns
        /// Error without touching the database.
        /// </summary>
        public async Task<TruckResult> GetByIds(KeyModels<int> param)
        {
            var result = new TruckResult
            {
                Result = Result.Success
            };
            if (param.Ids.Any())
            {
                // Contains over the id list becomes a single IN filter, so one query fetches all
                // requested trucks. Ids with no matching row are simply absent from the result.
                var entities = await _truckRepository.Query()
                .Where(x => param.Ids.Contains(x.Id)).ToListAsync();
                if (entities != null && entities.Any())
                {
                    var data = entities.ToItem();
                    // Distinct keeps the user query small. For example, trucks with drivers 5, 5
                    // and 7 lead to one lookup for users 5 and 7.
                    List<int> userIds = data.Select(x => x.CurrentDriverId).Distinct().ToList();
                    var user = await _userRepository.Query().Where(x => userIds.Contains(x.Id)).ToListAsync();
                    foreach (var item in data)
                    {
                        // Drivers are matched per truck by a linear search of the loaded users. A
                        // truck whose driver id matches no user keeps whatever PicUserName and
                        // PicFullName the mapping gave it.
                        if (user.Any())
                        {
                            var picUser = user.FirstOrDefault(x => x.Id == item.CurrentDriverId);
                            if (picUser != null)
                            {
                                item.PicUserName = picUser.UserName;
                                item.PicFullName = picUser.FullName;
                            }
                        }
                    }
                    result.Items = data;
                    result.Result = Result.Success;
                }
                else
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy xe tải nào";
                }

            }
            else
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy xe tải nào";
            }
            return result;
        }

        /// <summary>
        /// An agency id of zero or below returns Error without querying. A valid agency with no
        /// trucks also returns Error, not an empty success.
        /// </summary>
        public async Task<TruckResult> GetTruckByAgencyId(int param)
        {
            var result = new TruckResult
            {
                Result = Result.Success
            };
            if (param > 0)
            {
                var entities = await _truckRepository.Query()
                .Where(x => x.AgencyId == param).ToListAsync();
                if (entities != null && entities.Any())
                {
                    var data = entities.ToItem();
                    // This enriches drivers in the same way as GetByIds: one user query for all
                    // distinct driver ids, then a match per truck.
                    List<int> userIds = data.Select(x => x.CurrentDriverId).Distinct().ToList();
                    var user = await _userRepository.Query().Where(x => userIds.Contains(x.Id)).ToListAsync();
                    foreach (var item in data)
                    {
                        if (user.Any())
                        {
                            var picUser = user.FirstOrDefault(x => x.Id == item.CurrentDriverId);
                            if (picUser != null)
                            {
                                item.PicUserName = picUser.UserName;
                                item.PicFullName = picUser.FullName;
                            }
                        }
                    }
                    result.Items = data;
                    result.Result = Result.Success;
                }
                else
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy xe tải nào";
                }

            }
            else
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy xe tải nào";
            }
            return result;
        }

        /// <summary>
        /// A null or empty agency list returns Error before any query is run.
        /// </summary>
        public async Task<TruckResult> GetTruckByAgencyIds(List<int> agencyIds)
        {
            var result = new TruckResult
            {
                Result = Result.Success
            };
            if (agencyIds != null && agencyIds.Any())
            {
                // Include loads each truck's Agency in the same query, so the mapped items are
                // built from trucks that carry their agency.
                var entities = await _truckRepository.Query()
                    .Include(x => x.Agency)
                    .Where(x => agencyIds.Contains(x.AgencyId)).ToListAsync();
                if (entities != null && entities.Any())
                {
                    var data = entities.ToItem();
                    List<int> userIds = data.Select(x => x.CurrentDriverId).Distinct().ToList();
                    var user = await _userRepository.Query().Where(x => userIds.Contains(x.Id)).ToListAsync();
                    foreach (var item in data)
                    {
                        if (user.Any())
                        {
                            var picUser = user.FirstOrDefault(x => x.Id == item.CurrentDriverId);
                            if (picUser != null)
                            {
                                item.PicUserName = picUser.UserName;
                                item.PicFullName = picUser.FullName;
                            }
                        }
                    }
                    result.Items = data;
                    result.Result = Result.Success;
                }
                else
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy xe tải nào";
                }

            }
            else
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy xe tải nào";
            }
            return result;
        }

        /// <summary>
        /// A positive Id means update and anything else means insert. The media step runs only
        /// after the repository reports a saved row.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdate(TruckModel param)
        {
            var result = new BaseResult
            {
                Result = Result.Success
            };
            if (param.Id > 0)
            {
                // An Id that finds no stored truck returns Error at once, and nothing is written.
                var entity = await _truckRepository.GetByIdAsync(param.Id);
                if (entity == null)
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy xe tải nào";
                    return result;
                }
                // LicensePlate, Brand, Model and RegistrationInfo are overwritten even when the
                // incoming value is null. The nullable numeric fields use ?? instead, so a null in
                // the model keeps the stored value. For example, MaxPayload null with a stored
                // 8000 leaves 8000.
                entity.LicensePlate = param.LicensePlate;
                // An AgencyId of zero or below leaves the truck in its current agency, so callers
                // can update other fields without resending it.
                if (param.AgencyId > 0)
                {
                    entity.AgencyId = param.AgencyId;
                }
                entity.Brand = param.Brand;
                entity.Model = param.Model;
                entity.MaxPayload = param.MaxPayload ?? entity.MaxPayload;
                entity.CargoLength = param.CargoLength ?? entity.CargoLength;
                entity.CargoWidth = param.CargoWidth ?? entity.CargoWidth;
                entity.CargoHeight = param.CargoHeight ?? entity.CargoHeight;
                entity.ManufacturingYear = param.ManufacturingYear ?? entity.ManufacturingYear;
                entity.RegistrationInfo = param.RegistrationInfo;
                entity.FuelQuotaPer100Km = param.FuelQuotaPer100Km ?? entity.FuelQuotaPer100Km;
                // The returned entity replaces the local one, so the object passed to UpdateAsync
                // is the one UpdateCommonInt hands back.
                entity = entity.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                var r = await _truckRepository.UpdateAsync(entity);
                // If UpdateAsync reports zero affected rows, media are skipped, yet the result
                // stays Success with no message.
                if (r > 0)
                {
                    result.Result = Result.Success;
                    await HandleTruckMediaAsync(entity.Id, param);
                }
            }
            else
            {
                // In the insert path, the new entity is built from the model before it receives
                // the same UpdateCommonInt stamping as an update.
                var entity = param.ToEntity();
                entity = entity.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                // Only the insert branch is wrapped in a try block, so exceptions there become
                // Result.Exception with the exception text. Exceptions in the update branch reach
                // the caller.
                try
                {
                    var r = await _truckRepository.InsertAsync(entity);
                    if (r > 0)
                    {
                        result.Result = Result.Success;
                        // An exception thrown by the media step is caught by the same handler, so
                        // the result can read Exception even though the truck row was already
                        // inserted.
                        await HandleTruckMediaAsync(entity.Id, param);
                    }
                }
                catch(Exception ex)
                {
                    result.Result = Result.Exception;
                    result.Message = ex.Message;
                }
            }
            return result;
        }

        // The interface names below are served by the pieces' implementations.
        public Task<SmartTableResult<TruckItem>> Search(SmartTableParam param, List<int>? agencyIds = null)
            => GetSmartTableAsync(param, agencyIds);

        /// <summary>
        /// The history result comes back as the base result type, so callers see only what
        /// BaseResult exposes.
        /// </summary>
        public async Task<BaseResult> GetTruckActivityHistory(int truckId)
            => await GetTruckActivityHistoryAsync(truckId);

        /// <summary>
        /// Searching maintenance attributes takes only the table parameters. Unlike Search, it has
        /// no agency filter.
        /// </summary>
        public Task<SmartTableResult<TruckMaintAttributeItem>> TruckMaintAttrSearch(SmartTableParam param)
            => GetMaintAttributeSmartTableAsync(param);
    }
}

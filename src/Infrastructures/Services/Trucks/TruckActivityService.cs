/*
 * Records truck activities and attaches photos to them: plain lookup, create/update and delete of
 * activity rows, plus three workflows for receiving, returning and refuelling a truck. The
 * workflows share one shape: load the truck, check `Truck.CurrentDriverId` against the caller,
 * insert a `TruckActivity`, then change the truck and link the uploaded photos. `CurrentDriverId`
 * is the shared state: 0 marks a free truck, and any other value is the id of the user holding it.
 * Check-in sets it, check-out clears it, and refuel only reads it. Photos go through two steps:
 * `ProcessAndSaveListMediaAsync` stores each file as a `Media` row, then `ProcessActivityMedia`
 * relabels each stored row and links it to the activity. Outcomes are reported through the result
 * object's `Result` code and `Message`, and the workflow methods turn any exception into
 * `Result.Error`.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Media;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    using DTO = Lada.Framework.DTO;

    public partial class TruckActivityService : ITruckActivityService
    {
        private readonly IRepository<Truck> _truckRepository;
        private readonly IRepository<TruckActivity> _truckActivityRepository;
        private readonly IRepository<TruckActivityMedia> _truckActivityMediaRepository;
        private readonly IRepository<Media> _mediaRepository;
        private readonly IRepository<TruckAsset> _truckAssetRepository;
        private readonly IRepository<TruckSpecAttribute> _truckSpecAttributeRepository;
        private readonly IRepository<TruckMaintAttribute> _truckMaintAttributeRepository;
        private readonly IRepository<TruckMaintenance> _truckMaintenanceRepository;
        private readonly IRepository<TruckSpecification> _truckSpecificationRepository;
        private readonly IRepository<Agency> _agencyRepository;
        private readonly IUserRepository<User> _userRepository;
        /// <summary>
        /// Used both to process uploaded images into stored files and to turn a stored system path
        /// back into a URL.
        /// </summary>
        private readonly IUnifiedMediaService _unifiedMediaService;

        /// <summary>
        /// Stores each injected dependency as given. Nothing is checked here, so a null dependency
        /// only fails when that repository or service is first used.
        /// </summary>
        public TruckActivityService(
            IRepository<Truck> truckRepository,
            IRepository<TruckActivity> truckActivityRepository,
            IRepository<TruckActivityMedia> truckActivityMediaRepository,
            IRepository<Media> mediaRepository,
            IRepository<TruckAsset> truckAssetRepository,
            IRepository<TruckSpecAttribute> truckSpecAttributeRepository,
            IRepository<TruckMaintAttribute> truckMaintAttributeRepository,
            IRepository<TruckMaintenance> truckMaintenanceRepository,
            IRepository<TruckSpecification> truckSpecificationRepository,
            IRepository<Agency> agencyRepository,
            IUserRepository<User> userRepository,
            IUnifiedMediaService unifiedMediaService)
        {
            _truckRepository = truckRepository;
            _truckActivityRepository = truckActivityRepository;
            _truckActivityMediaRepository = truckActivityMediaRepository;
            _mediaRepository = mediaRepository;
            _truckAssetRepository = truckAssetRepository;
            _truckSpecAttributeRepository = truckSpecAttributeRepository;
            _truckMaintAttributeRepository = truckMaintAttributeRepository;
            _truckMaintenanceRepository = truckMaintenanceRepository;
            _truckSpecificationRepository = truckSpecificationRepository;
            _agencyRepository = agencyRepository;
            _userRepository = userRepository;
            _unifiedMediaService = unifiedMediaService;
        }

        /// <summary>
        /// Returns the activities whose ids are in `param.Ids`. Ids that match no row are dropped
        /// without notice. For example, Ids {3, 7} where only 7 exists gives one item and
        /// `Success`. An empty id list, or no match at all, gives `NotFound`. `param.Ids` must not
        /// be null, since `Any()` is called on it.
        /// </summary>
        public async Task<TruckActivityResult> GetByIds(KeyModels<int> param)
        {
            var result = new TruckActivityResult
            {
                Result = DTO.Result.Success
            };

            if (param.Ids.Any())
            {
                // `Contains` over the id list is translated by EF Core into a single IN query, not
                // one query per id.
                var items = await _truckActivityRepository.Query().Where(x => param.Ids.Contains(x.Id)).ToListAsync();
                if (items != null && items.Any())
                {
                    result.Items = items.ToItem();
                    result.Result = DTO.Result.Success;
                }
                else
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không tìm thấy hoạt động xe tải nào";
                }
            }
            else
            {
                result.Result = DTO.Result.NotFound;
                result.Message = "Không tìm thấy hoạt động xe tải nào";
            }

            return result;
        }

        /// <summary>
        /// A positive `Id` means update an existing activity, and anything else means insert a new
        /// one built from the model. Both branches require a positive `TruckId`. On update only
        /// `AgencyId`, `Note`, `ActionType`, `UserId` and `CurrentOdo` are copied, so the stored
        /// truck link stays as it was. Only the insert branch catches exceptions; an exception
        /// during update reaches the caller.
        /// </summary>
        public async Task<TruckActivityResult> CreateOrUpdate(TruckActivityModel param)
        {
            var result = new TruckActivityResult
            {
                Result = DTO.Result.Success
            };

            if (param.Id > 0)
            {
                if (param.TruckId > 0)
                {
                    var item = await _truckActivityRepository.GetByIdAsync(param.Id);
                    if (item != null)
                    {
                        item.AgencyId = param.AgencyId;
                        item.Note = param.Note;
                        item.ActionType = param.ActionType;
                        item.UserId = param.UserId;
                        item.CurrentOdo = param.CurrentOdo;
                        // The entity returned by `UpdateCommonInt` replaces `item`, and that
                        // returned entity is the one passed to `UpdateAsync`.
                        item = item.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);

                        var response = await _truckActivityRepository.UpdateAsync(item);
                        // When `UpdateAsync` reports 0 rows, `Result` keeps the `Success` it was
                        // given at construction.
                        if (response > 0)
                        {
                            result.Result = DTO.Result.Success;
                        }
                    }
                    else
                    {
                        result.Result = DTO.Result.NotFound;
                        result.Message = "Không tìm thấy hoạt động xe tải nào";
                    }
                }
                else
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không tìm thấy xe tải nào";
                }
            }
            else
            {
                if (param.TruckId > 0)
                {
                    // The new entity comes entirely from the model through `ToEntity`. It then
                    // gets the same `UpdateCommonInt` call as the update branch before insert.
                    var item = param.ToEntity();
                    item = item.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                    try
                    {
                        var response = await _truckActivityRepository.InsertAsync(item);
                        if (response > 0)
                        {
                            result.Result = DTO.Result.Success;
                        }
                    }
                    catch (Exception exc)
                    {
                        result.Result = DTO.Result.Error;
                        result.Message = exc.Message;
                    }
                }
                else
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không tìm thấy xe tải nào";
                }
            }

            return result;
        }

        /// <summary>
        /// `param.Id` is looked up in the activity repository, so it must be a `TruckActivity` id
        /// even though the parameter type is `TruckModel`. A non-positive id, or an id with no row,
        /// gives `NotFound`.
        /// </summary>
        public async Task<BaseResult> Delete(TruckModel param)
        {
            var result = new BaseResult
            {
                Result = DTO.Result.Success
            };

            if (param.Id > 0)
            {
                var item = await _truckActivityRepository.GetByIdAsync(param.Id);
                if (item != null)
                {
                    var response = await _truckActivityRepository.DeleteAsync(item);
                    if (response > 0)
                    {
                        result.Result = DTO.Result.Success;
                    }
                }
                else
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không tìm thấy hoạt động xe tải nào";
                }
            }
            else
            {
                result.Result = DTO.Result.NotFound;
                result.Message = "Không tìm thấy hoạt động xe tải nào";
            }

            return result;
        }

        /// <summary>
        /// Hands a free truck to the caller. The checks run in order: the caller holds no truck,
        /// the truck exists, and the truck has no driver. Each failure returns early with
        /// `NotFound` and a message, before anything is written. Example: user 12 holds nothing and
        /// truck 5 has `CurrentDriverId` 0. A `Received` activity is inserted and truck 5 gets
        /// `CurrentDriverId` 12. A later check-in by user 12 for truck 6 then stops at the first
        /// check.
        /// </summary>
        public async Task<TruckActivityResult> CheckInTruck(TruckCheckInOutModel model)
        {
            var result = new TruckActivityResult
            {
                Result = DTO.Result.Success
            };

            try
            {
                // Kiểm tra xem user có đang phụ trách xe nào không
                var currentTruckEntity = await GetUserCurrentTruckAsync(model.UpdatedBy);

                // This check enforces one truck per user. The error message includes the held
                // truck's licence plate.
                if (currentTruckEntity != null)
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = $"Bạn đang phụ trách xe {currentTruckEntity.LicensePlate}. Vui lòng trả xe hiện tại trước khi nhận xe mới";
                    return result;
                }

                // Lấy thông tin xe
                var truck = await _truckRepository.GetByIdAsync(model.TruckId);
                if (truck == null)
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không tìm thấy xe tải";
                    return result;
                }

                // Kiểm tra xe có đang được sử dụng bởi người khác không
                if (truck.CurrentDriverId != 0)
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Xe tải đã có người phụ trách";
                    return result;
                }

                // Tạo TruckActivity
                var activity = new TruckActivity
                {
                    TruckId = model.TruckId,
                    UserId = model.UpdatedBy,
                    AgencyId = model.AgencyId,
                    ActionType = ActionType.Received,
                    Note = model.Note,
                    CurrentOdo = model.CurrentOdo
                };
                // `UpdateCommonInt` runs before the insert, so the inserted activity is the entity
                // it returns.
                activity = activity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                var insertResult = await _truckActivityRepository.InsertAsync(activity);
                // The id is read from the entity after the insert. The condition below requires it
                // to be positive, so an insert that leaves the key unset counts as a failure.
                var activityId = activity.Id;

                if (insertResult > 0 && activityId > 0)
                {
                    // The truck is claimed only after the activity row exists, so a failed
                    // activity insert leaves the truck free.
                    truck.CurrentDriverId = model.UpdatedBy;
                    await _truckRepository.UpdateAsync(truck);

                    // Photos are optional for check-in. A file that fails processing is skipped
                    // inside `ProcessActivityMedia` and does not change the overall result.
                    if (model.Files != null && model.Files.Any())
                    {
                        await ProcessActivityMedia(activityId, model.Files, TruckActivityMediaType.Received, model.UpdatedBy, model.UpdatedByUserName);
                    }

                    // `Result.Item` is loaded again by the new activity id rather than built from
                    // the in-memory entity.
                    result.Item = await GetActivityItemById(activityId);
                }
                else
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không thể tạo bản ghi nhận xe";
                }
            }
            catch (Exception exc)
            {
                result.Result = DTO.Result.Error;
                result.Message = exc.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns the truck. Only the user whose id equals `CurrentDriverId` may do this. Example:
        /// truck 5 is held by user 12. A call from user 13 returns `NotFound` without writing
        /// anything. A call from user 12 inserts a `Returned` activity and sets the truck free and
        /// `Down`, so it appears in `GetAvailableTrucks` again.
        /// </summary>
        public async Task<TruckActivityResult> CheckOutTruck(TruckCheckInOutModel model)
        {
            var result = new TruckActivityResult
            {
                Result = DTO.Result.Success
            };

            try
            {
                // Lấy thông tin xe
                var truck = await _truckRepository.GetByIdAsync(model.TruckId);
                if (truck == null)
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không tìm thấy xe tải";
                    return result;
                }

                // Kiểm tra xem có phải người đang phụ trách xe không
                if (truck.CurrentDriverId != model.UpdatedBy)
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Bạn không phải là người phụ trách xe này";
                    return result;
                }

                // Tạo TruckActivity
                var activity = new TruckActivity
                {
                    TruckId = model.TruckId,
                    UserId = model.UpdatedBy,
                    AgencyId = model.AgencyId,
                    ActionType = ActionType.Returned,
                    Note = model.Note,
                    CurrentOdo = model.CurrentOdo
                };
                activity = activity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                var insertResult = await _truckActivityRepository.InsertAsync(activity);
                var activityId = activity.Id;

                if (insertResult > 0 && activityId > 0)
                {
                    // Setting `CurrentDriverId` back to 0 is what marks the truck as free for
                    // every other query in this class.
                    truck.CurrentDriverId = 0;
                    truck.OperatingStatus = OperatingStatus.Down;
                    await _truckRepository.UpdateAsync(truck);

                    if (model.Files != null && model.Files.Any())
                    {
                        await ProcessActivityMedia(activityId, model.Files, TruckActivityMediaType.Returned, model.UpdatedBy, model.UpdatedByUserName);
                    }

                    result.Item = await GetActivityItemById(activityId);
                }
                else
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không thể tạo bản ghi trả xe";
                }
            }
            catch (Exception exc)
            {
                result.Result = DTO.Result.Error;
                result.Message = exc.Message;
            }

            return result;
        }

        /// <summary>
        /// Records a refuel by the current driver and requires 2 to 5 photos. The checks run before
        /// any write: 1 or 6 files are rejected, while 3 are accepted. The truck row itself is not
        /// changed. Only an activity and its photo links are added.
        /// </summary>
        public async Task<TruckActivityResult> FuelRefillTruck(TruckFuelRefillModel model)
        {
            var result = new TruckActivityResult
            {
                Result = DTO.Result.Success
            };

            try
            {
                // Lấy thông tin xe
                var truck = await _truckRepository.GetByIdAsync(model.TruckId);
                if (truck == null)
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không tìm thấy xe tải";
                    return result;
                }

                // Kiểm tra xem có phải người đang phụ trách xe không
                if (truck.CurrentDriverId != model.UpdatedBy)
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Bạn không phải là người phụ trách xe này";
                    return result;
                }

                // Kiểm tra validation cho Files (5-2 quy tắc)
                if (model.Files == null || model.Files.Count < 2)
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Cần upload tối thiểu 2 ảnh đổ dầu";
                    return result;
                }

                // This is the upper bound of the photo rule; the check just above enforces the
                // lower bound of 2.
                if (model.Files.Count > 5)
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Chỉ được upload tối đa 5 ảnh đổ dầu";
                    return result;
                }

                // Tạo TruckActivity
                var activity = new TruckActivity
                {
                    TruckId = model.TruckId,
                    UserId = model.UpdatedBy,
                    AgencyId = model.AgencyId,
                    ActionType = ActionType.Refuel,
                    Note = model.Note,
                    CurrentOdo = model.CurrentOdo
                };
                activity = activity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                var insertResult = await _truckActivityRepository.InsertAsync(activity);
                var activityId = activity.Id;

                if (insertResult > 0 && activityId > 0)
                {
                    // Photos were checked by count only. Files that fail processing are skipped
                    // without error, so a refuel activity can end up with fewer than 2 linked
                    // photos.
                    await ProcessActivityMedia(activityId, model.Files, TruckActivityMediaType.Refuel, model.UpdatedBy, model.UpdatedByUserName);

                    result.Item = await GetActivityItemById(activityId);
                }
                else
                {
                    result.Result = DTO.Result.NotFound;
                    result.Message = "Không thể tạo bản ghi đổ dầu";
                }
            }
            catch (Exception exc)
            {
                result.Result = DTO.Result.Error;
                result.Message = exc.Message;
            }

            return result;
        }

        /// <summary>
        /// Lists an agency's trucks that have no driver and are not flagged `IsDeleted`. They are
        /// projected straight into `TruckItem`, so the agency name is read through a join in the
        /// same query. If no truck matches, the result is an empty list with `Success`.
        /// </summary>
        public async Task<TruckResult> GetAvailableTrucks(int agencyId)
        {
            var result = new TruckResult
            {
                Result = DTO.Result.Success
            };

            try
            {
                // Chỉ lấy xe của đại lý có CurrentDriverId = 0 và chưa bị xóa
                var items = await _truckRepository.Query()
                    .Where(t => 
                        (t.AgencyId == agencyId) && 
                        t.CurrentDriverId == 0 && 
                        !t.IsDeleted)
                    .Select(t => new TruckItem
                    {
                        Id = t.Id,
                        LicensePlate = t.LicensePlate,
                        AgencyName = t.Agency.Name,
                        OperatingStatus = t.OperatingStatus,
                        Status = t.Status,
                        CurrentDriverId = t.CurrentDriverId
                    })
                    .ToListAsync();
                     
                result.Items = items;

            }
            catch (Exception exc)
            {
                result.Result = DTO.Result.Error;
                result.Message = exc.Message;
            }

            return result;
        }

        /// <summary>
        /// Finds the caller's truck in two queries. The first gets the entity through
        /// `GetUserCurrentTruckAsync`, and the second projects it with its agency name. When the
        /// user holds no truck, `Items` is not assigned and the result stays `Success`.
        /// </summary>
        public async Task<TruckResult> GetCurrentUserTruck(int userId)
        {
            var result = new TruckResult
            {
                Result = DTO.Result.Success
            };

            try
            {
                // Tìm xe có CurrentDriverId = userId (xe user đang phụ trách)
                var currentTruckEntity = await GetUserCurrentTruckAsync(userId);

                if (currentTruckEntity != null)
                {
                    // Lấy thông tin xe từ repository
                    var truck = await _truckRepository.Query()
                        .Where(t => t.Id == currentTruckEntity.Id)
                        .Include(t => t.Agency)
                        .Select(t => new TruckItem
                        {
                            Id = t.Id,
                            LicensePlate = t.LicensePlate,
                            AgencyName = t.Agency.Name,
                            OperatingStatus = t.OperatingStatus,
                            Status = t.Status,
                            CurrentDriverId = t.CurrentDriverId
                        })
                        .FirstOrDefaultAsync();

                    if (truck != null)
                    {
                        result.Items = new List<TruckItem> { truck };
                    }
                }
            }
            catch (Exception exc)
            {
                result.Result = DTO.Result.Error;
                result.Message = exc.Message;
            }

            return result;
        }

        /// <summary>
        /// Saves the files, then stamps every successfully stored `Media` row with the real user
        /// and an activity-specific caption, and links it to the activity. `DisplayOrder` on the
        /// link is the result index plus one, so gaps stay visible. Example: files [a, b, c] where
        /// b fails give links for a and c with `DisplayOrder` 1 and 3. Failures are not reported
        /// back to the caller.
        /// </summary>
        private async Task ProcessActivityMedia(int activityId, List<Microsoft.AspNetCore.Http.IFormFile> files, TruckActivityMediaType mediaType, int userId, string userName)
        {
            // Xử lý ảnh và lưu vào Media & TruckActivityMedia trong một bước
            var mediaResults = await ProcessAndSaveListMediaAsync(files);

            if (mediaResults.Any())
            {
                // A single timestamp is taken, so all links created in one call share the same
                // created and updated time.
                var currentTime = DateTimeHelper.CurrentTime();

                for (int i = 0; i < mediaResults.Count; i++)
                {
                    var mediaResult = mediaResults[i];
                    // Results that are not `Success`, or that lack a `MediaId` (such as a
                    // system-error entry), produce no link.
                    if (mediaResult.Result == DTO.Result.Success)
                    {
                        // Cập nhật thông tin Media
                        if (mediaResult.MediaId.HasValue)
                        {
                            var media = await _mediaRepository.GetByIdAsync(mediaResult.MediaId.Value);
                            if (media != null)
                            {
                                // The caption is chosen from the media type. For example, `Refuel`
                                // gives the refuel wording, and any type not listed falls back to
                                // the generic activity wording.
                                var mediaDescription = mediaType switch
                                {
                                    TruckActivityMediaType.Received => "nhận xe",
                                    TruckActivityMediaType.Returned => "trả xe",
                                    TruckActivityMediaType.Refuel => "đổ dầu",
                                    _ => "hoạt động xe"
                                };

                                // Cập nhật thông tin Media
                                media.AltText = $"Ảnh {mediaDescription}";
                                media.Caption = $"Ảnh {mediaDescription}";
                                // This overwrites the placeholder creator (0, "System") that
                                // `ProcessAndSaveListMediaAsync` wrote when it inserted the row.
                                media.CreatedBy = userId;
                                media.CreatedByUserName = userName;
                                media.UpdatedBy = userId;
                                media.UpdatedByUserName = userName;
                                await _mediaRepository.UpdateAsync(media);

                                // Tạo TruckActivityMedia
                                var truckActivityMedia = new TruckActivityMedia
                                {
                                    TruckActivityId = activityId,
                                    MediaId = mediaResult.MediaId.Value,
                                    MediaType = mediaType,
                                    DisplayOrder = i + 1,
                                    CreatedTime = currentTime,
                                    UpdatedTime = currentTime,
                                    CreatedBy = userId,
                                    CreatedByUserName = userName,
                                    UpdatedBy = userId,
                                    UpdatedByUserName = userName
                                };

                                // Each link is inserted as its own write, after the media update
                                // for the same file.
                                await _truckActivityMediaRepository.InsertAsync(truckActivityMedia);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads an activity's photo links in `DisplayOrder`. The query fills `MediaUrl` with the
        /// stored `SystemPath`. The loop below then replaces each non-empty path with a URL from
        /// the media service, one awaited call per item. Empty paths are left unchanged.
        /// </summary>
        private async Task<List<TruckActivityMediaItem>> GetActivityMediaItems(int activityId)
        {
            var result = await _truckActivityMediaRepository.Query()
                .Where(am => am.TruckActivityId == activityId)
                .Include(am => am.Media)
                .OrderBy(am => am.DisplayOrder)
                .Select(am => new TruckActivityMediaItem
                {
                    Id = am.Id,
                    TruckActivityId = am.TruckActivityId,
                    MediaId = am.MediaId,
                    MediaUrl = am.Media.SystemPath,
                    AltText = am.Media.AltText,
                    Caption = am.Media.Caption,
                    MediaType = am.MediaType,
                    DisplayOrder = am.DisplayOrder,
                    CreatedTime = am.CreatedTime,
                    UpdatedTime = am.UpdatedTime,
                    CreatedBy = am.CreatedBy,
                    CreatedByUserName = am.CreatedByUserName,
                    UpdatedBy = am.UpdatedBy,
                    UpdatedByUserName = am.UpdatedByUserName
                })
                .ToListAsync();

            // Convert SystemPath to URL for each media item
            foreach (var item in result)
            {
                // Items whose media has no system path keep an empty or null `MediaUrl` instead of
                // calling the service.
                if (!string.IsNullOrEmpty(item.MediaUrl))
                {
                    item.MediaUrl = await _unifiedMediaService.GetUrlBySystemPathAsync(item.MediaUrl);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first truck whose `CurrentDriverId` equals `userId`, or null. It does not
        /// filter on `IsDeleted`. A `userId` of 0 matches any free truck, because 0 is the free
        /// marker.
        /// </summary>
        private async Task<Truck> GetUserCurrentTruckAsync(int userId)
        {
            return await _truckRepository.Query()
                .FirstOrDefaultAsync(t => t.CurrentDriverId == userId);
        }

        /// <summary>
        /// Turns each file into a stored image and a `Media` row, and returns one result per file
        /// in input order. `ProcessActivityMedia` depends on that order for its display numbering.
        /// A null or empty list gives an empty result. A per-file try keeps one bad file from
        /// stopping the rest. The outer catch keeps entries already added and appends one error
        /// entry that has no `MediaId`.
        /// </summary>
        private async Task<List<SaveMediaResult>> ProcessAndSaveListMediaAsync(List<Microsoft.AspNetCore.Http.IFormFile> files)
        {
            var results = new List<SaveMediaResult>();
            if (files == null || !files.Any()) return results;

            try
            {
                // All `Media` rows from one call share this timestamp.
                var currentTime = DateTimeHelper.CurrentTime();

                for (int i = 0; i < files.Count; i++)
                {
                    var file = files[i];
                    var saveResult = new SaveMediaResult
                    {
                        InputFilename = file.FileName,
                        Result = DTO.Result.Success
                    };

                    try
                    {
                        // Xử lý ảnh
                        var processResult = await _unifiedMediaService.ProcessImageAsync(file, ImageType.TruckActivity);

                        // A `Media` row is created only for a successfully processed image. Its
                        // `Guid` id is generated here, so `MediaId` is known without reading it
                        // back after the insert.
                        if (processResult.Result == DTO.Result.Success)
                        {
                            // Lưu vào Media
                            var media = new Media
                            {
                                Id = Guid.NewGuid(),
                                SystemPath = processResult.SystemPath,
                                AltText = $"Ảnh hoạt động xe tải",
                                Caption = $"Ảnh hoạt động xe tải",
                                DisplayOrder = i,
                                CreatedTime = currentTime,
                                UpdatedTime = currentTime,
                                CreatedBy = 0, // Sẽ được cập nhật sau
                                CreatedByUserName = "System",
                                UpdatedBy = 0, // Sẽ được cập nhật sau
                                UpdatedByUserName = "System"
                            };

                            // If this insert throws, the inner catch marks the file as `Error` and
                            // `MediaId` stays null, so no link is made for it.
                            await _mediaRepository.InsertAsync(media);
                            saveResult.OutputFileName = processResult.SystemPath;
                            saveResult.Url = processResult.Url;
                            saveResult.Message = "Xử lý ảnh thành công";
                            saveResult.MediaId = media.Id;
                        }
                        else
                        {
                            // The media service's own failure code and message are passed through
                            // unchanged.
                            saveResult.Result = processResult.Result;
                            saveResult.Message = processResult.Message;
                        }
                    }
                    catch (Exception ex)
                    {
                        saveResult.Result = DTO.Result.Error;
                        saveResult.Message = $"Lỗi xử lý file {file.FileName}: {ex.Message}";
                    }

                    // A result is added on every path through the loop body, which keeps the
                    // result at index i aligned with file i.
                    results.Add(saveResult);
                }
            }
            catch (Exception ex)
            {
                // This error entry has no `InputFilename` and no `MediaId`, so
                // `ProcessActivityMedia` skips it.
                results.Add(new SaveMediaResult
                {
                    Result = DTO.Result.Error,
                    Message = $"Lỗi hệ thống khi xử lý media: {ex.Message}"
                });
            }

            return results;
        }
    }
}

/*
 * Covers four jobs for trucks: syncing a truck's media, deleting and loading trucks,
 * create/read/delete for truck specifications and their attributes, and a paged maintenance search
 * limited by agency scope. Most public methods start with a Success result and switch it to
 * Failure with a Vietnamese message when an id is missing or nothing is found, instead of
 * throwing. HandleTruckMediaAsync first soft-deletes and reorders existing media, then inserts a
 * Media row and a TruckMedia link row for each new file. TruckMaintSearch filters and pages the
 * rows, then passes that page to FillTruckMaintNamesAsync to fill in display names.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public partial class TruckService : ITruckService
{
    /// <summary>
    /// ExistingMediaIds is the wanted order of TruckMedia ids. Any current, non-deleted link
    /// missing from it is soft-deleted, and each kept id takes its 1-based list position as
    /// DisplayOrder. Example: current links [5, 7, 9] and ExistingMediaIds [9, 5] give 7 deleted, 9
    /// at order 1 and 5 at order 2. A null or empty list skips both steps, so nothing is deleted or
    /// reordered.
    /// </summary>
    private async Task HandleTruckMediaAsync(int truckId, TruckModel param)
    {
        // Handle existing media (bulk reorder/delete)
        if (param.ExistingMediaIds != null && param.ExistingMediaIds.Count > 0)
        {
            // Loaded once so that the delete step and the reorder step work on the same in-memory
            // entities.
            var currentMediaItems = await _truckMediaRepository.Query()
                .Where(x => x.TruckId == truckId && !x.IsDeleted)
                .OrderBy(x => x.DisplayOrder)
                .ToListAsync();

            // Except on these ids also drops duplicates, so each link is soft-deleted at most
            // once.
            var currentMediaIds = currentMediaItems.Select(x => x.Id).ToList();

            // Find media to delete
            var mediaIdsToDelete = currentMediaIds.Except(param.ExistingMediaIds).ToList();
            if (mediaIdsToDelete.Any())
            {
                var mediaItemsToDelete = currentMediaItems
                    .Where(x => mediaIdsToDelete.Contains(x.Id))
                    .ToList();

                // Deletion only sets IsDeleted and the audit fields. The rows stay in the table
                // and drop out of queries that filter on IsDeleted.
                foreach (var item in mediaItemsToDelete)
                {
                    item.IsDeleted = true;
                    item.UpdatedBy = param.UpdatedBy;
                    item.UpdatedByUserName = param.UpdatedByUserName;
                    item.UpdatedTime = DateTimeOffset.Now;
                    await _truckMediaRepository.UpdateAsync(item);
                }
            }

            // Update display order for remaining media
            for (int i = 0; i < param.ExistingMediaIds.Count; i++)
            {
                // The position i still counts for entries that are skipped. For [0, 9], id 0 is
                // ignored and 9 gets DisplayOrder 2.
                var mediaId = param.ExistingMediaIds[i];
                // Ids that are zero or less, and ids not among this truck's current links, are
                // ignored here.
                if (mediaId > 0)
                {
                    var mediaItem = currentMediaItems.FirstOrDefault(x => x.Id == mediaId);
                    // A row is written only when its order actually changes, so a list that is
                    // already in order causes no updates.
                    if (mediaItem != null && mediaItem.DisplayOrder != i + 1)
                    {
                        mediaItem.DisplayOrder = i + 1;
                        mediaItem.UpdatedBy = param.UpdatedBy;
                        mediaItem.UpdatedByUserName = param.UpdatedByUserName;
                        mediaItem.UpdatedTime = DateTimeOffset.Now;
                        await _truckMediaRepository.UpdateAsync(mediaItem);
                    }
                }
            }
        }

        // Handle new files
        if (param.Files != null && param.Files.Count > 0 && param.MediaTypes != null)
        {
            // Files and MediaTypes are paired by index. New link rows are numbered from their
            // index in Files alone, so the first new file gets DisplayOrder 1 whatever orders the
            // existing links already hold.
            for (int i = 0; i < param.Files.Count; i++)
            {
                var file = param.Files[i];
                var mediaType = param.MediaTypes[i];

                var mediaResult = await _unifiedMediaService.ProcessImageAsync(file, ImageType.Truck);
                // A file that fails processing is skipped without a report, and the rest of the
                // files are still handled.
                if (mediaResult.Result == Result.Success)
                {
                    // The Guid is set here so the TruckMedia link below can refer to this Media
                    // row through MediaId.
                    var media = new Media
                        {
                            Id = Guid.NewGuid(),
                            SystemPath = mediaResult.SystemPath,
                            AltText = $"Ảnh xe tải - {mediaType.GetDescription()}",
                            Caption = $"Ảnh xe tải - {mediaType.GetDescription()}",
                            DisplayOrder = i,
                            IsDeleted = false
                        }
                        .UpdateCommonGuid(param.UpdatedBy, param.UpdatedByUserName);

                    // The Media row is inserted before its link row, which refers to it by
                    // MediaId.
                    await _mediaRepository.InsertAsync(media);

                    var truckMedia = new TruckMedia
                        {
                            TruckId = truckId,
                            MediaId = media.Id,
                            MediaType = mediaType,
                            DisplayOrder = i + 1,
                            IsDeleted = false
                        }
                        .UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);

                    await _truckMediaRepository.InsertAsync(truckMedia);
                }
            }
        }
    }
    /// <summary>
    /// An id of zero or less, or an id with no truck, returns Failure with a not-found message.
    /// Otherwise the loaded entity is passed to the repository's DeleteAsync.
    /// </summary>
    public async Task<BaseResult> Delete(int id)
    {
        var result = new BaseResult
        {
            Result = Result.Success
        };

        if (id > 0)
        {
            var model = await _truckRepository.GetByIdAsync(id);
            if (model != null)
            {
                var rs = await _truckRepository.DeleteAsync(model);

                if (rs > 0)
                {
                    result.Result = Result.Success;
                }
            }
            else
            {
                result.Result = Result.Failure;
                result.Message = "Không tìm thấy xe tải nào";
            }
        }
        else
        {
            result.Result = Result.Failure;
            result.Message = "Không tìm thấy xe tải nào";
        }

        return result;
    }

    /// <summary>
    /// Returns a new, empty TruckItem rather than null when the id is not positive or no truck
    /// matches. Agency is loaded in the same query as the truck.
    /// </summary>
    public async Task<TruckItem> GetById(int truckId)
    {
        var result = new TruckItem();

        if (truckId <= 0) return result;

        var rs = await _truckRepository.Query()
            .Include(t => t.Agency)
            .FirstOrDefaultAsync(t => t.Id == truckId);

        if (rs is null || rs.Id <= 0) return result;

        result = rs.ToItem();
        // The driver's user name and full name are filled only when a driver id is set and the
        // user exists. Otherwise they keep whatever ToItem gave them.
        if (result.CurrentDriverId > 0)
        {
            var user = await _userRepository.GetByIdAsync(result.CurrentDriverId);
            if (user is not null)
            {
                result.PicUserName = user.UserName;
                result.PicFullName = user.FullName;
            }
        }

        // Load truck media
        result.MediaItems = await GetTruckMediaAsync(truckId);

        return result;
    }

    /// <summary>
    /// Returns the truck's non-deleted media links ordered by DisplayOrder. Each URL comes from the
    /// media service using the linked Media's SystemPath, and the code waits on that call's Result
    /// inside the projection.
    /// </summary>
    public async Task<List<TruckMediaItem>> GetTruckMediaAsync(int truckId)
    {
        return await _truckMediaRepository.Query()
            .Include(x => x.Media)
            .Where(x => x.TruckId == truckId && !x.IsDeleted)
            .OrderBy(x => x.DisplayOrder)
            .Select(x => new TruckMediaItem
            {
                Id = x.Id,
                MediaId = x.MediaId,
                MediaUrl = _unifiedMediaService.GetUrlBySystemPathAsync(x.Media.SystemPath).Result,
                MediaType = x.MediaType,
                DisplayOrder = x.DisplayOrder
            })
            .ToListAsync();
    }

    /// <summary>
    /// Passes the call straight to SearchTruckSpecificationsAsync.
    /// </summary>
    public async Task<SmartTableResult<TruckSpecificationItem>> TruckSpecSearch(SmartTableParam param)
    {
        return await SearchTruckSpecificationsAsync(param);
    }

    /// <summary>
    /// Needs TruckId &gt; 0. It returns every specification row for that truck, and Failure when
    /// the truck has none.
    /// </summary>
    public async Task<TruckSpecificationResult> TruckSpecGetAll(TruckSpecificationModel param)
    {
        var result = new TruckSpecificationResult
        {
            Result = Result.Success,
        };
        if (param.TruckId > 0)
        {
            var rs = await _truckSpecificationRepository.Query().Where(x => x.TruckId == param.TruckId).ToListAsync();
            if (rs is not null && rs.Any())
            {
                result.Items = rs.ToItem();
                result.Result = Result.Success;
            }
            else
            {
                result.Result = Result.Failure;
                result.Message = "Không tìm thấy xe tải này";
            }
        }
        else
        {
            result.Result = Result.Failure;
            result.Message = "Không tìm thấy thông số kỹ thuật nào";
        }
        return result;
    }

    /// <summary>
    /// Ids that match nothing are ignored. The result is Success when at least one id matches, and
    /// Failure when the list is empty or nothing matches.
    /// </summary>
    public async Task<TruckSpecificationResult> TruckSpecByIds(KeyModels<int> param)
    {
        var result = new TruckSpecificationResult
        {
            Result = Result.Success,
        };
        if (param.Ids.Any())
        {
            var rs = await _truckSpecificationRepository.Query().Where(x => param.Ids.Contains(x.Id)).ToListAsync();
            if (rs is not null && rs.Any())
            {
                result.Items = rs.ToItem();
                result.Result = Result.Success;
            }
            else
            {
                result.Result = Result.Failure;
                result.Message = "Không tìm thấy thông số kỹ thuật nào";
            }
        }
        else
        {
            result.Result = Result.Failure;
            result.Message = "Không tìm thấy thông số kỹ thuật nào";
        }
        return result;
    }

    /// <summary>
    /// Id &gt; 0 picks update, and anything else picks insert through ToEntity. Both paths need
    /// TruckId &gt; 0 and return Failure without touching the database if it is missing.
    /// </summary>
    public async Task<BaseResult> TruckSpecCreateOrUpdate(TruckSpecificationModel param)
    {
        var result = new BaseResult
        {
            Result = Result.Success,
        };


        if (param.Id > 0)
        {
            if (param.TruckId > 0)
            {
                // Only the fields assigned below are copied onto the loaded entity. Every other
                // column keeps its stored value.
                var model = await _truckSpecificationRepository.GetByIdAsync(param.Id);
                if (model is not null)
                {
                    model.TruckId = param.TruckId;
                    model.Note = param.Note;
                    model.LifeCycleByDay = param.LifeCycleByDay;
                    model.LifeCycleByKm = param.LifeCycleByKm;
                    model.UnitPrice = param.UnitPrice;
                    model.Quantity = param.Quantity;
                    model.TruckUnit = param.TruckUnit;
                    model.TruckAttributeId = param.TruckAttributeId;
                    model = model.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                    // An exception from the repository is turned into Result.Error carrying the
                    // exception message, instead of being thrown to the caller.
                    try
                    {
                        var rs = await _truckSpecificationRepository.UpdateAsync(model);

                        if (rs > 0)
                        {
                            result.Result = Result.Success;
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Result = Result.Error;
                        result.Message = ex.Message;
                    }
                }
                else
                {
                    result.Result = Result.Failure;
                    result.Message = "Không tìm thấy thông số kỹ thuật nào";
                }
            }
            else
            {
                result.Result = Result.Failure;
                result.Message = "Không tìm thấy xe tải nào";
            }
        }
        else
        {
            if (param.TruckId > 0)
            {
                // A new row is built from the whole model, and the model's UpdatedBy and
                // UpdatedByUserName are passed to UpdateCommonInt.
                var model = param.ToEntity();
                model = model.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                try
                {
                    var rs = await _truckSpecificationRepository.InsertAsync(model);

                    if (rs > 0)
                    {
                        result.Result = Result.Success;
                    }
                }
                catch (Exception ex)
                {
                    result.Result = Result.Error;
                    result.Message = ex.Message;
                }
            }
            else
            {
                result.Result = Result.Failure;
                result.Message = "Không tìm thấy xe tải nào";
            }
        }

        return result;
    }

    /// <summary>
    /// Needs Id &gt; 0 and an existing row. Otherwise it returns Failure with a not-found message.
    /// </summary>
    public async Task<BaseResult> TruckSpecDelete(TruckSpecificationModel param)
    {
        var result = new BaseResult
        {
            Result = Result.Success,
        };

        if (param.Id > 0)
        {
            var model = await _truckSpecificationRepository.GetByIdAsync(param.Id);
            if (model is not null)
            {
                var rs = await _truckSpecificationRepository.DeleteAsync(model);

                if (rs > 0)
                {
                    result.Result = Result.Success;
                }
            }
            else
            {
                result.Result = Result.Failure;
                result.Message = "Không tìm thấy thông số kỹ thuật nào";
            }
        }
        else
        {
            result.Result = Result.Failure;
            result.Message = "Không tìm thấy thông số kỹ thuật nào";
        }

        return result;
    }

    /// <summary>
    /// Loads every attribute with no filter or paging, and an empty table gives Failure.
    /// </summary>
    public async Task<TruckSpecAttributeResult> TruckSpecAttrGetAll()
    {
        var rs = new TruckSpecAttributeResult()
        {
            Result = Result.Success,
        };

        var models = await _truckSpecAttributeRepository.Query().ToListAsync();

        if (models.Any())
        {
            rs.Items = models.ToItem();
        }
        else
        {
            rs.Result = Result.Failure;
            rs.Message = "Không tìm thấy thuộc tính nào";
        }

        return rs;
    }

    /// <summary>
    /// Paging and sorting come from ToSmartTableResultAsync, which runs over the whole attribute
    /// set.
    /// </summary>
    public async Task<SmartTableResult<TruckSpecAttributeItem>> TruckSpecAttrSearch(SmartTableParam param)
    {
        return await _truckSpecAttributeRepository.Query().ToSmartTableResultAsync(param, x => x.ToItem());
    }

    /// <summary>
    /// The update path changes only Name. Here an exception from UpdateAsync reaches the caller,
    /// while the insert path turns an exception into Result.Error.
    /// </summary>
    public async Task<BaseResult> TruckSpecAttrCreateOrUpdate(TruckSpecAttributeModel param)
    {
        var result = new BaseResult
        {
            Result = Result.Success,
        };

        if (param.Id > 0)
        {
            var model = await _truckSpecAttributeRepository.GetByIdAsync(param.Id);
            if (model is not null)
            {
                model.Name = param.Name;
                model = model.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                var rs = await _truckSpecAttributeRepository.UpdateAsync(model);

                if (rs > 0)
                {
                    result.Result = Result.Success;
                }
            }
            else
            {
                result.Result = Result.Failure;
                result.Message = "Không tìm thấy thuộc tính kỹ thuật nào";
            }
        }
        else
        {
            var model = param.ToEntity();
            model = model.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
            try
            {
                var rs = await _truckSpecAttributeRepository.InsertAsync(model);

                if (rs > 0)
                {
                    result.Result = Result.Success;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
        }

        return result;
    }
    /// <summary>
    /// Same checks as TruckSpecDelete: Id &gt; 0 and an existing row, or else Failure with a
    /// not-found message.
    /// </summary>
    public async Task<BaseResult> TruckSpecAttrDelete(TruckSpecAttributeModel param)
    {
        var result = new BaseResult
        {
            Result = Result.Success,
        };

        if (param.Id > 0)
        {
            var model = await _truckSpecAttributeRepository.GetByIdAsync(param.Id);
            if (model is not null)
            {
                var rs = await _truckSpecAttributeRepository.DeleteAsync(model);

                if (rs > 0)
                {
                    result.Result = Result.Success;
                }
            }
            else
            {
                result.Result = Result.Failure;
                result.Message = "Không tìm thấy thuộc tính kỹ thuật nào";
            }
        }
        else
        {
            result.Result = Result.Failure;
            result.Message = "Không tìm thấy thuộc tính kỹ thuật nào";
        }

        return result;
    }

    /// <summary>
    /// A null scope or one where SeesNothing is set returns an empty result without querying. An
    /// unrestricted scope returns all maintenance rows.
    /// </summary>
    public async Task<SmartTableResult<TruckMaintenanceItem>> TruckMaintSearch(SmartTableParam param,
        MaintenanceAgencyScope scope)
    {
        // Maintenance rows of the trucks the caller's agency scope sees.
        if (scope == null || scope.SeesNothing)
        {
            return new SmartTableResult<TruckMaintenanceItem>();
        }
        var query = _truckMaintenanceRepository.Query();
        if (!scope.IsUnrestricted)
        {
            // truckIds is never run on its own. It stays an IQueryable, so EF folds it into the
            // maintenance query as a subquery. Rows are filtered by the agency of their truck, not
            // by the row's own AgencyId.
            var truckIds = _truckRepository.Query().Where(t => scope.AgencyIds.Contains(t.AgencyId)).Select(t => t.Id);
            query = query.Where(m => truckIds.Contains(m.TruckId));
        }
        // Filtering happens before paging, so the page counts only rows inside the scope.
        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
        // Names are filled after paging, so only the rows on the returned page are looked up.
        await FillTruckMaintNamesAsync(result.Items);
        return result;
    }

    /// <summary>
    /// Names a page of maintenance rows: the truck's plate, the agency and the user, looked up once
    /// for the distinct ids on it; a missing truck, agency or user leaves its field empty.
    /// </summary>
    private async Task FillTruckMaintNamesAsync(IEnumerable<TruckMaintenanceItem> items)
    {
        if (items == null || !items.Any()) return;
        // Exactly three queries run, one each for trucks, agencies and users, whatever the page
        // size. Duplicate ids on the page share one lookup.
        var truckIds = items.Select(x => x.TruckId).Distinct().ToList();
        var trucks = await _truckRepository.Query().Where(x => truckIds.Contains(x.Id)).ToListAsync();
        var agencyIds = items.Select(x => x.AgencyId).Distinct().ToList();
        var agencies = await _agencyRepository.Query().Where(x => agencyIds.Contains(x.Id)).ToListAsync();
        var userIds = items.Select(x => x.UserId).Distinct().ToList();
        var users = await _userRepository.Query().Where(x => userIds.Contains(x.Id)).ToListAsync();
        // Each row is matched against the loaded lists in memory. A null from the lookup leaves
        // that field null.
        foreach (var item in items)
        {
            item.AgencyName = agencies.FirstOrDefault(x => x.Id == item.AgencyId)?.Name;
            item.TruckLicensePlate = trucks.FirstOrDefault(x => x.Id == item.TruckId)?.LicensePlate;
            var user = users.FirstOrDefault(x => x.Id == item.UserId);
            item.FullName = user?.FullName;
            item.UserName = user?.UserName;
        }
    }
}

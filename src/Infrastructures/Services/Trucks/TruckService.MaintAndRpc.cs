/*
 * Handles deleting a truck maintenance record together with its component links, listing the links
 * of one maintenance record, maintaining the catalogue of maintenance attributes, suggesting
 * trucks by keyword, loading the media of a truck activity and recording the odometer at the last
 * refuelling. Reads and deletes of maintenance records first pass a scope check against the
 * caller's MaintenanceAgencyScope, and a record outside the scope is reported exactly like a
 * missing one. Deletion collects the affected components, deletes inside a transaction and has the
 * component maintenance sync service recalculate each component before committing. Most methods
 * return a result object carrying a Result code and a Vietnamese message instead of throwing.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    /// <summary>
    /// Service for handling truck-related operations including truck management,
    /// specifications, media, and relationships with other entities.
    /// </summary>
    public partial class TruckService : ITruckService
    {
        #region Truck Maintenance Methods

        /// <summary>
        /// Delete truck maintenance
        /// </summary>
        public async Task<BaseResult> TruckMaintDelete(TruckMaintenanceModel param, MaintenanceAgencyScope scope)
        {
            // The result starts as Success and each early exit below overwrites it with NotFound.
            var result = new BaseResult { Result = Result.Success };

            // Ids of zero or below are rejected before any database query is made.
            if (param.Id <= 0)
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy hoạt động bảo dưỡng nào";
                return result;
            }

            var entity = await _truckMaintenanceRepository.Query().FirstOrDefaultAsync(x => x.Id == param.Id);
            if (entity == null)
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy hoạt động bảo dưỡng nào";
                return result;
            }

            // A record whose truck lies outside the caller's scope gets the same NotFound message
            // as a record that does not exist, so callers cannot tell the two cases apart.
            if (!await IsTruckInMaintenanceScopeAsync(entity.TruckId, scope))
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy hoạt động bảo dưỡng nào";
                return result;
            }

            // The transaction is opened on the maintenance repository, and the commit is reached
            // only after the deletes and every component recalculation have finished without
            // throwing.
            using var dbTransaction = _truckMaintenanceRepository.BeginTransaction();
            try
            {
                // Lấy danh sách các component liên kết TRƯỚC khi xóa — FK cascade sẽ xóa chúng
                var maintLinks = await _truckMaintLinkRepository.Query()
                    .Where(x => x.TruckMaintenanceId == entity.Id)
                    .ToListAsync();
                // Links with no component are skipped, and Distinct makes a component linked twice
                // be recalculated once; for example, links with component ids 7, 7, null and 9
                // give the list [7, 9].
                var touchedComponentIds = maintLinks
                    .Where(x => x.TruckComponentId.HasValue)
                    .Select(x => x.TruckComponentId!.Value)
                    .Distinct()
                    .ToList();

                // Xóa bản ghi bảo dưỡng trước để FK không bị lỗi
                await _truckMaintenanceRepository.DeleteAsync(entity);

                // Xóa các liên kết TruckMaintLink (có thể bị DB cascade xóa, nhưng xóa rõ ràng để an toàn)
                if (maintLinks.Any())
                {
                    await _truckMaintLinkRepository.DeleteAsync(maintLinks);
                }

                #region Đồng bộ linh kiện bảo dưỡng sau khi xóa
                // Recalculate mismatch cho các component đã bị ảnh hưởng
                foreach (var compId in touchedComponentIds)
                {
                    // Each recalculation runs after the maintenance record and its links have been
                    // deleted, using the deleted record's truck id and the updater taken from
                    // param.
                    await _componentMaintenanceSyncService.RecalculateInstallationAsync(
                        compId, entity.TruckId,
                        param.UpdatedBy, param.UpdatedByUserName);
                }
                #endregion

                // An exception from any recalculation skips this commit and goes to the rollback
                // below.
                await dbTransaction.CommitAsync();
                result.Result = Result.Success;
            }
            catch (Exception e)
            {
                // The raw exception message is passed back to the caller as the result message.
                await dbTransaction.RollbackAsync();
                result.Result = Result.Error;
                result.Message = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Get truck maintenance attributes by maintenance ID
        /// </summary>
        public async Task<TruckMaintLinkResult> TruckMaintLinkGetAll(TruckMaintLinkModel param, MaintenanceAgencyScope scope)
        {
            // A non-positive maintenance id yields NotFound, and a positive one is checked against
            // the scope before its links are read.
            var result = new TruckMaintLinkResult { Result = Result.Success };

            if (param.TruckMaintenanceId > 0)
            {
                // An out-of-scope maintenance record is reported as NotFound, the same as a
                // missing one.
                if (!await MaintenanceInScopeAsync(param.TruckMaintenanceId, scope))
                {
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy thông tin nào";
                    return result;
                }

                var maintLinks = await _truckMaintLinkRepository.Query()
                    .Where(x => x.TruckMaintenanceId == param.TruckMaintenanceId)
                    .ToListAsync();

                // A maintenance record with no links gives NotFound with a message different from
                // the one for a missing id.
                if (maintLinks != null && maintLinks.Any())
                {
                    result.Items = maintLinks.ToItem();
                    result.Result = Result.Success;
                }
                else
                {
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy thông tin bảo trì này";
                }
            }
            else
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy thông tin bảo trì nào";
            }

            return result;
        }

        #endregion

        #region RPC
        /// <summary>
        /// Get Truck suggestion
        /// </summary>
        public async Task<List<TruckOptionItem>> SugTruck(string keyword)
        {
            // No scope filter is applied here, so suggestions are drawn from every truck in the
            // repository.
            var query = _truckRepository.Query();

            // An empty or null keyword leaves the query unfiltered.
            if (!string.IsNullOrEmpty(keyword))
            {
                // Both the keyword and each field are lowercased, making the substring match
                // ignore case; "ABC" matches a licence plate such as "51c-abc12" or a brand
                // containing "abc".
                keyword = keyword.Trim().ToLower();
                query = query.Where(t =>
                    (!string.IsNullOrEmpty(t.LicensePlate) && t.LicensePlate.ToLower().Contains(keyword)) ||
                    (!string.IsNullOrEmpty(t.Brand) && t.Brand.ToLower().Contains(keyword)) ||
                    (!string.IsNullOrEmpty(t.Model) && t.Model.ToLower().Contains(keyword))
                );
            }

            // Take(25) comes before OrderBy, so the licence plate sort applies to the at most 25
            // rows that are taken.
            return await query
            .Take(25)
            .OrderBy(t => t.LicensePlate)
            .Select(t => new TruckOptionItem
            {
                Id = t.Id,
                LicensePlate = t.LicensePlate,
                Brand = t.Brand,
                Model = t.Model
            }).ToListAsync();
        }

        /// <summary>
        /// Get Truck maintenance attributes suggestion
        /// </summary>
        public async Task<TruckMaintAttributeResult> TruckMaintAttrGetAll()
        {
            var rs = new TruckMaintAttributeResult
            {
                Result = Result.Success
            };

            // Every attribute is loaded with no filter or paging, and an empty table yields
            // NotFound.
            var res = await _truckMaintAttributeRepository.Query().ToListAsync();
            if (res.Any())
            {
                rs.Items = res.ToItem();
            }
            else
            {
                rs.Result = Result.NotFound;
                rs.Message = "Không tìm thấy thuộc tính nào";
            }

            return rs;
        }

        /// <summary>
        /// Create or update truckMaintAttr
        /// </summary>
        public async Task<BaseResult> TruckMaintAttrCreateOrUpdate(TruckMaintAttributeModel param)
        {
            var result = new BaseResult { Result = Result.Success };

            // A positive Id means update, while zero or a negative Id creates a new attribute.
            if (param.Id > 0)
            {
                // Find existing 
                var exist = await _truckMaintAttributeRepository.GetByIdAsync(param.Id);
                if (exist != null)
                {
                    // Update exist
                    exist.Name = param.Name;
                    // Only Name is copied from param, and the entity returned by UpdateCommonInt
                    // is the one that gets saved.
                    exist = exist.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                    var rs = await _truckMaintAttributeRepository.UpdateAsync(exist);
                    // When UpdateAsync reports zero rows, result keeps its initial Success.
                    if (rs > 0)
                    {
                        result.Result = Result.Success;
                    }
                }
                else
                {
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy thuộc tính kỹ thuật nào";
                }
            }
            else
            {
                // Create new
                var newTruckMaintAttr = param.ToEntity();
                newTruckMaintAttr = newTruckMaintAttr.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                // Only the insert is wrapped in a try, so exceptions on the update path reach the
                // caller.
                try
                {
                    var rs = await _truckMaintAttributeRepository.InsertAsync(newTruckMaintAttr);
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
        /// Delete truck maintenance attribute
        /// </summary>
        public async Task<BaseResult> TruckMaintAttrDelete(TruckMaintAttributeModel param)
        {
            var result = new BaseResult
            {
                Result = Result.Success
            };

            // A non-positive Id and a missing attribute both give the same NotFound message.
            if (param.Id > 0)
            {
                // Find existing 
                var exist = await _truckMaintAttributeRepository.GetByIdAsync(param.Id);
                if (exist != null)
                {
                    // Delete item
                    var rs = await _truckMaintAttributeRepository.DeleteAsync(exist);
                    // As with update, a zero row count leaves result at Success.
                    if (rs > 0)
                    {
                        result.Result = Result.Success;
                    }
                }
                else
                {
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy thuộc tính bảo dưỡng nào";
                }
            }
            else
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy thuộc tính bảo dưỡng nào";
            }

            return result;
        }

        /// <summary>
        /// Get media items of a truck activity, ordered by display order
        /// </summary>
        private async Task<List<TruckActivityMediaItem>> GetActivityMediaAsync(int activityId)
        {
            // Any exception, from the query or from a URL lookup, discards the items built so far
            // and returns an empty list, so callers see a failure as an activity with no media.
            var mediaItems = new List<TruckActivityMediaItem>();

            try
            {
                var activityMedias = await _truckActivityMediaRepository.Query()
                    .Where(tam => tam.TruckActivityId == activityId)
                    .Include(tam => tam.Media)
                    .OrderBy(tam => tam.DisplayOrder)
                    .ToListAsync();

                foreach (var activityMedia in activityMedias)
                {
                    // Links whose Media did not load are skipped, so the list can be shorter than
                    // the number of links, while the DisplayOrder ordering is kept.
                    if (activityMedia.Media == null)
                    {
                        continue;
                    }

                    // URLs are resolved one at a time with an awaited call per item, and a null
                    // alt text, caption or creator name becomes an empty string.
                    var item = new TruckActivityMediaItem
                    {
                        Id = activityMedia.Id,
                        TruckActivityId = activityId,
                        MediaId = activityMedia.MediaId,
                        MediaType = activityMedia.MediaType,
                        DisplayOrder = activityMedia.DisplayOrder,
                        MediaUrl = await _unifiedMediaService.GetUrlBySystemPathAsync(activityMedia.Media.SystemPath),
                        AltText = activityMedia.Media.AltText ?? string.Empty,
                        Caption = activityMedia.Media.Caption ?? string.Empty,
                        CreatedTime = activityMedia.CreatedTime,
                        CreatedBy = activityMedia.CreatedBy,
                        CreatedByUserName = activityMedia.CreatedByUserName ?? string.Empty
                    };

                    mediaItems.Add(item);
                }
            }
            catch (Exception)
            {
                mediaItems = new List<TruckActivityMediaItem>();
            }

            return mediaItems;
        }

        /// <summary>
        /// Update the odometer value of the truck's last refuelling
        /// </summary>
        public async Task<BaseResult> UpdateLastRefillOdo(int truckId, int odoValue)
        {
            // The result starts as NotFound, so the validation exits below only need to set the
            // message.
            var result = new BaseResult { Result = Result.NotFound };

            if (truckId <= 0)
            {
                result.Message = "ID xe tải không hợp lệ";
                return result;
            }

            // Zero is accepted, and only negative readings are refused.
            if (odoValue < 0)
            {
                result.Message = "Giá trị ODO không hợp lệ";
                return result;
            }

            var truck = await _truckRepository.GetByIdAsync(truckId);
            if (truck == null)
            {
                result.Message = "Không tìm thấy xe tải";
                return result;
            }

            // The odometer may not go backwards: with a previous value of 120000, a new 119500 is
            // rejected, while 120000 or more is accepted, and a truck with no previous value
            // accepts any non-negative reading.
            if (truck.LastRefillOdo.HasValue && odoValue < truck.LastRefillOdo.Value)
            {
                result.Message = $"Giá trị ODO mới ({odoValue}) không thể nhỏ hơn ODO đổ dầu trước đó ({truck.LastRefillOdo.Value})";
                return result;
            }

            // Only LastRefillOdo is changed on the loaded truck before it is saved.
            truck.LastRefillOdo = odoValue;

            try
            {
                var rs = await _truckRepository.UpdateAsync(truck);
                if (rs > 0)
                {
                    result.Result = Result.Success;
                    result.Message = $"Đã cập nhật ODO đổ dầu gần nhất: {odoValue} km";
                }
                else
                {
                    // An update that affects no rows stays NotFound, with a failure message.
                    result.Message = "Cập nhật ODO thất bại";
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                // An exception turns the result into Error, with its message prefixed by a
                // system-error label.
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }
        #endregion
    }
}

/*
 * Reads and saves truck maintenance records and their work lines, limited to the trucks an agency
 * scope can see. TruckMaintByIds narrows the requested ids to records on in-scope trucks, loads
 * all their lines in one query, attaches them to the items and fills names.
 * TruckMaintCreateOrUpdate checks scope, then in one repository transaction writes the header row,
 * validates line shapes and component ownership, syncs the lines, and passes new Replace lines and
 * touched component ids to the component maintenance sync service. Any failed step rolls the whole
 * save back. The shape check must run first, because it nulls non-positive ids that later steps
 * read.
 */
using AutoMapper;
using IdentityModel;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Results;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public partial class TruckService : ITruckService
    {
        /// <summary>
        /// Lấy TruckMaint theo các Id
        /// </summary>
        public async Task<TruckMaintenanceResult> TruckMaintByIds(KeyModels<int> param, MaintenanceAgencyScope scope)
        {
            // The result starts as Success, and each failure branch overwrites Result and Message.
            var result = new TruckMaintenanceResult() { Result = Result.Success };

            // A null scope or one that sees nothing fails before any query is built.
            if (scope == null || scope.SeesNothing)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy hoạt động bảo dưỡng nào";
                return result;
            }

            // An empty id list ends in the same Fail result as finding no records.
            if (param.Ids.Any())
            {
                var query = _truckMaintenanceRepository.Query().Where(x => param.Ids.Contains(x.Id));
                if (!scope.IsUnrestricted)
                {
                    // This truck-id query is not enumerated here, so it is composed into the
                    // maintenance query below instead of being loaded separately.
                    var scopedTruckIds = _truckRepository.Query()
                        .Where(t => scope.AgencyIds.Contains(t.AgencyId))
                        .Select(t => t.Id);
                    query = query.Where(x => scopedTruckIds.Contains(x.TruckId));
                }

                // Ids that don't exist or are out of scope are dropped without error: for Ids
                // [1,2,3] where record 3 sits on another agency's truck, two items come back with
                // Success.
                var entities = await query.ToListAsync();
                if (entities != null && entities.Any())
                {
                    var truckMaintIds = entities.Select(x => x.Id).ToList();
                    // All lines for the found records come from one query and are grouped in
                    // memory below, instead of one query per record.
                    var truckMaintLinks = await _truckMaintLinkRepository.Query()
                        .Where(x => truckMaintIds.Contains(x.TruckMaintenanceId))
                        .ToListAsync();

                    var items = entities.ToItem();
                    foreach (var item in items)
                    {
                        var links = truckMaintLinks.Where(x => x.TruckMaintenanceId == item.Id).ToList();

                        // A record with no lines keeps whatever TruckMaintLinkItems value ToItem
                        // gave it.
                        if (links != null && links.Any())
                        {
                            item.TruckMaintLinkItems = links.ToItem();
                        }
                    }

                    // Called once for the whole list, after lines are attached.
                    await FillTruckMaintNamesAsync(items);
                    result.Items = items;
                    result.Result = Result.Success;
                }
                else
                {
                    result.Result = Result.Fail;
                    result.Message = "Không tìm thấy hoạt động bảo dưỡng nào";
                }
            }
            else
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy hoạt động bảo dưỡng nào";
            }

            return result;
        }
        public async Task<BaseResult> TruckMaintCreateOrUpdate(TruckMaintenanceModel param, MaintenanceAgencyScope scope)
        {
            // On success the caller gets the saved record's Id in this result.
            var result = new TruckMaintenanceSaveResult() { Result = Result.Success };

            // A non-positive TruckId fails before any scope query runs.
            if (param.TruckId <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy xe tải nào";
                return result;
            }

            // The requested truck must be in scope for both create and update.
            if (!await IsTruckInMaintenanceScopeAsync(param.TruckId, scope))
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy xe trong phạm vi quản lý";
                return result;
            }

            // The header write, line changes and component sync share this transaction, so a
            // failure in a later step also undoes the header write.
            using (var dbTransaction = _truckMaintenanceRepository.BeginTransaction())
            {
                try
                {
                    TruckMaintenance entity;

                    // A positive Id means update; zero or negative means insert.
                    if (param.Id > 0)
                    {
                        // Loaded without a scope filter; scope is enforced on the stored truck at
                        // the next check, so a record on an out-of-scope truck can't be moved even
                        // when the new TruckId is in scope.
                        entity = await _truckMaintenanceRepository.Query().FirstOrDefaultAsync(x => x.Id == param.Id);

                        if (entity == null)
                        {
                            result.Result = Result.Fail;
                            result.Message = "Không tìm thấy hoạt động bảo dưỡng nào";
                            return result;
                        }

                        if (!await IsTruckInMaintenanceScopeAsync(entity.TruckId, scope))
                        {
                            result.Result = Result.Fail;
                            result.Message = "Không tìm thấy hoạt động bảo dưỡng nào";
                            return result;
                        }

                        // These fields are overwritten as sent, nulls included.
                        entity.AgencyId = param.AgencyId;
                        entity.TruckId = param.TruckId;
                        entity.UserId = param.UserId;
                        entity.Cost = param.Cost;
                        entity.Title = param.Title;
                        entity.Description = param.Description;
                        entity.StartTime = param.StartTime;
                        entity.EndTime = param.EndTime;
                        entity.NextTime = param.NextTime;

                        // A requested true sticks; false is recomputed from stored media, so
                        // HasInvoice stays true while any Invoice media row exists for this
                        // record.
                        if (param.HasInvoice)
                        {
                            entity.HasInvoice = true;
                        }
                        else
                        {
                            entity.HasInvoice = await _truckMaintenanceMediaRepository.Query().AnyAsync(x => x.TruckMaintenanceId == entity.Id && x.MediaType == TruckMaintenanceMediaType.Invoice);
                        }

                        // On update an invalid invoice URL keeps the stored value; on insert it is
                        // cleared to null instead. A blank URL passes the check and is written.
                        if (LaDuongDanAnToan(param.InvoiceUrl))
                        {
                            entity.InvoiceUrl = param.InvoiceUrl;
                        }

                        entity.GarageAddress = param.GarageAddress;
                        entity.GarageName = param.GarageName;
                        entity.GaragePhone = param.GaragePhone;
                        // ClearGarageId wins over GarageId; a null GarageId without the clear flag
                        // leaves the stored garage unchanged.
                        if (param.ClearGarageId)
                        {
                            entity.GarageId = null;
                        }
                        else if (param.GarageId != null)
                        {
                            entity.GarageId = param.GarageId;
                        }

                        // Odo: Clear = xóa; gửi số = set; không gửi = giữ nguyên.
                        if (param.ClearOdo)
                        {
                            entity.Odo = null;
                        }
                        else if (param.Odo != null)
                        {
                            entity.Odo = param.Odo;
                        }

                        // UpdateCommonInt's return value is used as the entity from here on.
                        entity = entity.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);

                        await _truckMaintenanceRepository.UpdateAsync(entity);
                    }
                    else
                    {
                        // Line sync later reads entity.Id as the new lines' TruckMaintenanceId, so
                        // this record must have its Id by then.
                        entity = param.ToEntity();
                        if (!LaDuongDanAnToan(param.InvoiceUrl))
                        {
                            entity.InvoiceUrl = null;
                        }
                        entity = entity.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);

                        await _truckMaintenanceRepository.InsertAsync(entity);
                    }

                    // This runs after the header write so a failure can roll it back; it also
                    // rewrites non-positive ids in the request to null, which the ownership check
                    // and sync then see.
                    var lineShape = ValidateMaintLinkShapes(param);
                    if (lineShape != null)
                    {
                        await dbTransaction.RollbackAsync();
                        return lineShape;
                    }

                    // On update entity.TruckId was just set from param.TruckId, so lines are
                    // checked against the truck being saved.
                    var ownership = await ValidateComponentOwnershipAsync(entity.TruckId, param);
                    if (ownership != null)
                    {
                        await dbTransaction.RollbackAsync();
                        return ownership;
                    }

                    var syncInput = await SyncTruckMaintLinksAsync(entity, param);

                    // A failed component sync result is returned to the caller unchanged after
                    // rollback.
                    var componentSync = await _componentMaintenanceSyncService.SyncAsync(
                        entity,
                        syncInput.newRotateLinks,
                        syncInput.touchedComponentIds,
                        param.UpdatedBy,
                        param.UpdatedByUserName);
                    if (componentSync.Result != Result.Success)
                    {
                        await dbTransaction.RollbackAsync();
                        return componentSync;
                    }

                    // Commit happens only after every validation and sync step has succeeded.
                    await dbTransaction.CommitAsync();

                    result.Result = Result.Success;
                    result.Id = entity.Id;
                }
                catch (Exception e)
                {
                    // Any exception undoes all writes; the details go only to the log, and the
                    // caller gets a generic message.
                    await dbTransaction.RollbackAsync();

                    // AnErrorcode marks an exception, as opposed to the Fail used for validation
                    // errors.
                    result.Result = Result.AnErrorcode;
                    _logger.LogError(e, "Lỗi lưu lần bảo dưỡng xe {TruckId} (Id {MaintenanceId})", param.TruckId, param.Id);
                    result.Message = "Không lưu được lần bảo dưỡng, vui lòng thử lại hoặc báo quản trị.";
                }

                return result;
            }
        }

        /// <summary>
        /// Mỗi dòng công việc phải có BỘ PHẬN hoặc HẠNG MỤC. Id &lt;= 0 được coi như không chọn.
        /// </summary>
        private static BaseResult ValidateMaintLinkShapes(TruckMaintenanceModel param)
        {
            // A null line list means no lines to check, so it passes.
            if (param.TruckMaintLinkModels == null)
            {
                return null;
            }

            // Request models are changed in place. Example: attribute 0 and component 5 becomes
            // attribute null and passes; attribute -1 and no component becomes two nulls and
            // fails. The loop stops at the first bad line, and lines before it are already
            // normalised.
            foreach (var link in param.TruckMaintLinkModels)
            {
                if (link.TruckMaintAttributeId != null && link.TruckMaintAttributeId <= 0)
                {
                    link.TruckMaintAttributeId = null;
                }
                if (link.TruckComponentId != null && link.TruckComponentId <= 0)
                {
                    link.TruckComponentId = null;
                }
                if (link.TruckMaintAttributeId == null && link.TruckComponentId == null)
                {
                    return new BaseResult { Result = Result.Fail, Message = "Mỗi dòng công việc phải chọn bộ phận trên xe hoặc hạng mục." };
                }
            }

            return null;
        }

        /// <summary>
        /// Đường dẫn hoá đơn chỉ nhận http://, https:// hoặc đường dẫn tương đối bắt đầu bằng một dấu "/".
        /// </summary>
        private static bool LaDuongDanAnToan(string url)
        {
            // Null or blank is accepted, so callers may store an empty value.
            if (string.IsNullOrWhiteSpace(url))
            {
                return true;
            }

            var normalized = new string(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());

            return normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || (normalized.StartsWith("/") && !normalized.StartsWith("//"));
        }

        private async Task<bool> IsTruckInMaintenanceScopeAsync(int truckId, MaintenanceAgencyScope scope)
        {
            // Null scope, a scope that sees nothing, or a non-positive id all return false without
            // a query.
            if (scope == null || scope.SeesNothing || truckId <= 0)
            {
                return false;
            }

            var query = _truckRepository.Query().Where(x => x.Id == truckId);
            // An unrestricted scope skips the agency filter, so only the truck's existence is
            // checked.
            if (!scope.IsUnrestricted)
            {
                query = query.Where(x => scope.AgencyIds.Contains(x.AgencyId));
            }

            return await query.AnyAsync();
        }

        /// <summary>
        /// Mọi bộ phận gắn trên dòng công việc (gửi lên và đang có của lần bảo dưỡng) phải thuộc xe của lần bảo dưỡng này.
        /// </summary>
        private async Task<BaseResult> ValidateComponentOwnershipAsync(int truckId, TruckMaintenanceModel param)
        {
            // Component ids come from both the request lines and, on update, the lines already
            // stored for this record.
            var componentIds = new List<int>();

            if (param.TruckMaintLinkModels != null)
            {
                componentIds.AddRange(param.TruckMaintLinkModels
                    .Where(x => x.TruckComponentId != null && x.TruckComponentId.Value > 0)
                    .Select(x => x.TruckComponentId.Value));
            }

            // Stored lines are included so that changing TruckId fails while old lines still
            // reference the previous truck's components.
            if (param.Id > 0)
            {
                var existingComponentIds = await _truckMaintLinkRepository.Query()
                    .Where(x => x.TruckMaintenanceId == param.Id && x.TruckComponentId != null)
                    .Select(x => x.TruckComponentId.Value)
                    .ToListAsync();

                componentIds.AddRange(existingComponentIds);
            }

            // Distinct makes duplicate ids count once; with no component ids at all the check
            // passes.
            componentIds = componentIds.Distinct().ToList();
            if (!componentIds.Any())
            {
                return null;
            }

            var ownedComponentIds = await _truckComponentRepository.Query()
                .Where(x => componentIds.Contains(x.Id) && x.TruckId == truckId)
                .Select(x => x.Id)
                .ToListAsync();

            // Except keeps ids that belong to another truck or don't exist: for ids [4,7] where
            // the truck owns only [4], notOwned is [7] and the save fails.
            var notOwned = componentIds.Except(ownedComponentIds).ToList();
            if (!notOwned.Any())
            {
                return null;
            }

            return new BaseResult { Result = Result.Fail, Message = "Có dòng công việc gắn bộ phận không thuộc xe của lần bảo dưỡng này." };
        }

        /// <summary>
        /// Diff-by-id từ request (ghép thêm theo hạng mục) + rotate (ActionType=Replace) cho dòng mới có bộ phận.
        /// Dòng khớp → update, không khớp → tạo mới; dòng cũ không khớp và không gắn bộ phận → xoá.
        /// </summary>
        private async Task<(List<TruckMaintLink> newRotateLinks, List<int> touchedComponentIds)> SyncTruckMaintLinksAsync(
            TruckMaintenance entity,
            TruckMaintenanceModel param)
        {
            var newRotateLinks = new List<TruckMaintLink>();
            var touchedComponentIds = new List<int>();

            // Stored lines are loaded once, and this list is trimmed as lines are deleted or
            // matched.
            var existingLinks = await _truckMaintLinkRepository.Query()
                .Where(x => x.TruckMaintenanceId == entity.Id)
                .ToListAsync();

            // Only ids of this record's stored lines are deleted; unknown ids are ignored.
            var deletedIds = param.DeletedTruckMaintLinkIds ?? new List<int>();
            var toDelete = existingLinks.Where(x => deletedIds.Contains(x.Id)).ToList();
            foreach (var link in toDelete)
            {
                // A deleted line's component counts as touched, so the component sync sees it.
                if (link.TruckComponentId != null)
                {
                    touchedComponentIds.Add(link.TruckComponentId.Value);
                }
                // Removing it from the list keeps a later request line from matching a deleted
                // row.
                existingLinks.Remove(link);
                await _truckMaintLinkRepository.DeleteAsync(link);
            }

            // With no request lines, only the explicit deletions happen and every other stored
            // line is kept.
            if (param.TruckMaintLinkModels == null)
            {
                return (newRotateLinks, touchedComponentIds);
            }

            // Each stored line can be matched by at most one request line.
            var matchedIds = new HashSet<int>();

            foreach (var model in param.TruckMaintLinkModels)
            {
                var link = model.Id > 0
                    ? existingLinks.FirstOrDefault(x => x.Id == model.Id && !matchedIds.Contains(x.Id))
                    : null;

                if (link == null && model.TruckMaintAttributeId != null && model.TruckMaintAttributeId > 0)
                {
                    link = existingLinks.FirstOrDefault(x =>
                        x.TruckMaintAttributeId == model.TruckMaintAttributeId
                        && !matchedIds.Contains(x.Id));
                }

                if (link != null)
                {
                    matchedIds.Add(link.Id);

                    // The old component is recorded before the line may move to another component,
                    // so both old and new components are synced; the list can hold duplicates.
                    if (link.TruckComponentId != null)
                    {
                        touchedComponentIds.Add(link.TruckComponentId.Value);
                    }

                    // Attribute, value and unit are overwritten as sent, nulls included.
                    link.TruckMaintAttributeId = model.TruckMaintAttributeId;
                    link.TruckMaintenanceValue = model.TruckMaintenanceValue;
                    link.TruckMaintenanceUnit = model.TruckMaintenanceUnit;

                    // Sửa dòng: gắn/gỡ bộ phận và set action
                    if (model.ClearTruckComponentId)
                    {
                        if (link.TruckComponentId != null) touchedComponentIds.Add(link.TruckComponentId.Value);
                        link.TruckComponentId = null;
                        // Removing the component also clears the action, since the action applies
                        // to the component.
                        link.ActionType = null;
                    }
                    else if (model.TruckComponentId != null)
                    {
                        link.TruckComponentId = model.TruckComponentId;
                        touchedComponentIds.Add(model.TruckComponentId.Value);
                    }
                    // ClearActionType wins over ActionType; a null ActionType without the clear
                    // flag keeps the stored action.
                    if (model.ClearActionType)
                    {
                        link.ActionType = null;
                    }
                    else if (model.ActionType != null)
                    {
                        link.ActionType = model.ActionType;
                    }
                    // A null LineCost leaves the stored cost unchanged.
                    if (model.LineCost != null)
                    {
                        link.LineCost = model.LineCost;
                    }
                    link.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                    await _truckMaintLinkRepository.UpdateAsync(link);
                }
                else
                {
                    var created = new TruckMaintLink
                    {
                        TruckMaintenanceId = entity.Id,
                        TruckMaintAttributeId = model.TruckMaintAttributeId,
                        TruckMaintenanceValue = model.TruckMaintenanceValue,
                        TruckMaintenanceUnit = model.TruckMaintenanceUnit,
                        TruckComponentId = model.TruckComponentId,
                        ActionType = model.ActionType,
                        LineCost = model.LineCost
                    };
                    created.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
                    await _truckMaintLinkRepository.InsertAsync(created);

                    // Only new lines with a component and ActionType Replace go into
                    // newRotateLinks; an existing line switched to Replace is only recorded as
                    // touched.
                    if (created.TruckComponentId != null)
                    {
                        touchedComponentIds.Add(created.TruckComponentId.Value);

                        if (created.ActionType == MaintenanceActionType.Replace)
                        {
                            newRotateLinks.Add(created);
                        }
                    }
                }
            }

            // Unmatched stored lines are deleted only when they have no component; lines with a
            // component stay until deleted by id.
            foreach (var link in existingLinks.Where(x => !matchedIds.Contains(x.Id)))
            {
                if (link.TruckComponentId == null)
                {
                    await _truckMaintLinkRepository.DeleteAsync(link);
                }
            }

            return (newRotateLinks, touchedComponentIds);
        }
    }
}

/*
 * Manages the parts installed on trucks: searching, listing, reading, creating or updating,
 * bulk-creating for one truck, and deleting them, always limited to the trucks a
 * MaintenanceAgencyScope may see. BuildScopedQuery is the shared core: it inner-joins each
 * component to its truck and component type, then filters by the scope's agency ids, and every
 * read, update and delete starts from it. Writes first validate the input, then call
 * ValidatePosition, then save through the repository, and report the outcome as a BaseResult
 * instead of throwing. ToItem turns each joined row into a TruckComponentItem and works out the
 * effective lifespans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public class TruckComponentService : ITruckComponentService
{
    private readonly IRepository<TruckComponent> _componentRepository;
    private readonly IRepository<TruckComponentType> _componentTypeRepository;
    private readonly IRepository<Truck> _truckRepository;
    /// <summary>
    /// Read only by Delete, which uses it to check whether a component already has maintenance
    /// history.
    /// </summary>
    private readonly IRepository<TruckMaintLink> _truckMaintLinkRepository;
    /// <summary>
    /// Supplies the truck's current odometer when a create or bulk init gives no installed
    /// odometer.
    /// </summary>
    private readonly ITruckOdoService _truckOdoService;

    public TruckComponentService(
        IRepository<TruckComponent> componentRepository,
        IRepository<TruckComponentType> componentTypeRepository,
        IRepository<Truck> truckRepository,
        IRepository<TruckMaintLink> truckMaintLinkRepository,
        ITruckOdoService truckOdoService)
    {
        _componentRepository = componentRepository;
        _componentTypeRepository = componentTypeRepository;
        _truckRepository = truckRepository;
        _truckMaintLinkRepository = truckMaintLinkRepository;
        _truckOdoService = truckOdoService;
    }

    /// <summary>
    /// A null scope or one that sees nothing returns an empty page without touching the database.
    /// Otherwise the scoped join is narrowed by whichever predicate fields are present, and the
    /// result is handed to ToSmartTableResultAsync together with param.
    /// </summary>
    public async Task<SmartTableResult<TruckComponentItem>> Search(SmartTableParam param, MaintenanceAgencyScope scope)
    {
        if (scope is null || scope.SeesNothing)
            return new SmartTableResult<TruckComponentItem>
            {
                Items = new List<TruckComponentItem>(),
                TotalRecord = 0,
                NumberOfPages = 0
            };

        var query = BuildScopedQuery(scope);

        // The predicate is read dynamically, so each field is first converted by ReadInt or
        // ReadBool into a statically typed local. Expression trees cannot contain dynamic
        // operations, so the Where lambdas must capture these typed locals.
        dynamic predicate = param?.Search?.PredicateObject;
        if (predicate != null)
        {
            // ReadInt yields 0 for a missing or non-numeric value, so 0 or below means "no truck
            // filter". For example, "17" filters to truck 17, and "abc" adds no filter.
            int truckId = ReadInt(predicate.TruckId);
            if (truckId > 0)
                query = query.Where(x => x.Component.TruckId == truckId);

            int componentTypeId = ReadInt(predicate.ComponentTypeId);
            if (componentTypeId > 0)
                query = query.Where(x => x.Component.ComponentTypeId == componentTypeId);

            // A missing or unparseable value gives null and adds no filter. Both "true" and
            // "False" parse, but "1" gives null.
            bool? isActive = ReadBool(predicate.IsActive);
            if (isActive.HasValue)
            {
                // Copying to a plain bool means the filter compares against a fixed value rather
                // than the nullable.
                var isActiveValue = isActive.Value;
                query = query.Where(x => x.Component.IsActive == isActiveValue);
            }

            int agencyId = ReadInt(predicate.AgencyId);
            if (agencyId > 0)
                query = query.Where(x => x.Truck.AgencyId == agencyId);

            if (predicate.Keyword != null)
            {
                // The cast makes keyword a static string, which the expression tree needs. A
                // keyword that is empty after trimming adds no filter.
                string keyword = ((string)predicate.Keyword.ToString()).Trim();
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    // One keyword matches either the plate or the type name, so a row appears if
                    // either contains it.
                    query = query.Where(x =>
                        x.Truck.LicensePlate.Contains(keyword) ||
                        x.ComponentType.Name.Contains(keyword));
                }
            }
        }

        var items = query
            .Select(x => new
            {
                x.Component,
                x.Truck.LicensePlate,
                ComponentTypeName = x.ComponentType.Name,
                DefaultLifespanKm = x.ComponentType.DefaultLifespanKm,
                DefaultLifespanMonths = x.ComponentType.DefaultLifespanMonths,
                Id = x.Component.Id,
                TruckId = x.Component.TruckId,
                ComponentTypeId = x.Component.ComponentTypeId,
                Position = x.Component.Position,
                InstalledDate = x.Component.InstalledDate,
                InstalledOdo = x.Component.InstalledOdo,
                Source = x.Component.Source,
                IsActive = x.Component.IsActive,
                CreatedTime = x.Component.CreatedTime,
                UpdatedTime = x.Component.UpdatedTime
            });

        // ToItem runs on each row that ToSmartTableResultAsync returns, using the plate, type name
        // and default lifespans carried in the projection.
        return await items.ToSmartTableResultAsync(param, x => ToItem(
            x.Component,
            x.LicensePlate,
            x.ComponentTypeName,
            x.DefaultLifespanKm,
            x.DefaultLifespanMonths));
    }

    /// <summary>
    /// Returns an empty list for a missing scope or a non-positive truck id. By default only active
    /// components are returned, ordered by the type's SortOrder and then by Position.
    /// </summary>
    public async Task<List<TruckComponentItem>> GetByTruck(int truckId, MaintenanceAgencyScope scope, bool onlyActive = true)
    {
        if (scope is null || scope.SeesNothing || truckId <= 0)
            return new List<TruckComponentItem>();

        var query = BuildScopedQuery(scope).Where(x => x.Component.TruckId == truckId);
        if (onlyActive)
            query = query.Where(x => x.Component.IsActive);

        var items = await query
            .OrderBy(x => x.ComponentType.SortOrder)
            .ThenBy(x => x.Component.Position)
            .Select(x => new
            {
                x.Component,
                x.Truck.LicensePlate,
                ComponentTypeName = x.ComponentType.Name,
                DefaultLifespanKm = x.ComponentType.DefaultLifespanKm,
                DefaultLifespanMonths = x.ComponentType.DefaultLifespanMonths
            })
            .ToListAsync();

        // Rows are mapped after ToListAsync, so ToItem and its enum descriptions run in memory.
        return items
            .Select(x => ToItem(x.Component, x.LicensePlate, x.ComponentTypeName, x.DefaultLifespanKm, x.DefaultLifespanMonths))
            .ToList();
    }

    /// <summary>
    /// Returns null for an invalid id, for an empty scope, or when the component's truck lies
    /// outside the scope, so callers cannot tell these cases apart.
    /// </summary>
    public async Task<TruckComponentItem?> GetById(int id, MaintenanceAgencyScope scope)
    {
        if (scope is null || scope.SeesNothing || id <= 0)
            return null;

        var item = await BuildScopedQuery(scope)
            .Where(x => x.Component.Id == id)
            .Select(x => new
            {
                x.Component,
                x.Truck.LicensePlate,
                ComponentTypeName = x.ComponentType.Name,
                DefaultLifespanKm = x.ComponentType.DefaultLifespanKm,
                DefaultLifespanMonths = x.ComponentType.DefaultLifespanMonths
            })
            .FirstOrDefaultAsync();

        return item is null
            ? null
            : ToItem(item.Component, item.LicensePlate, item.ComponentTypeName, item.DefaultLifespanKm, item.DefaultLifespanMonths);
    }

    /// <summary>
    /// Validation runs in a fixed order and stops at the first failure with a Warning: input,
    /// scope, truck in scope, component type exists, position and source enum values, positive
    /// overrides, then position rules. Only the steps inside the try are turned into an Error
    /// result; failures in the earlier lookups reach the caller as exceptions.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdate(TruckComponentModel param, MaintenanceAgencyScope scope)
    {
        var result = new BaseResult { Result = Result.Success };

        if (param is null)
        {
            result.Result = Result.Warning;
            result.Message = "Dữ liệu không hợp lệ";
            return result;
        }

        if (scope is null || scope.SeesNothing)
        {
            result.Result = Result.Warning;
            result.Message = "Người dùng không thuộc đơn vị nào";
            return result;
        }

        var truck = await GetTruckInScope(param.TruckId, scope);
        if (truck is null)
        {
            result.Result = Result.Warning;
            result.Message = "Không tìm thấy xe trong phạm vi quản lý";
            return result;
        }

        var componentType = await _componentTypeRepository.Query().FirstOrDefaultAsync(x => x.Id == param.ComponentTypeId);
        if (componentType is null)
        {
            result.Result = Result.Warning;
            result.Message = "Không tìm thấy loại bộ phận";
            return result;
        }

        // Position must name a ComponentPosition member before it is cast. A value such as 99 that
        // is not a member is rejected here.
        if (!Enum.IsDefined(typeof(ComponentPosition), param.Position))
        {
            result.Result = Result.Warning;
            result.Message = "Vị trí trên xe không hợp lệ";
            return result;
        }

        // A Source of 0 means "not given" and passes. Update then keeps the stored source, and
        // create uses FactoryNew.
        if (param.Source != 0 && !Enum.IsDefined(typeof(ComponentSource), param.Source))
        {
            result.Result = Result.Warning;
            result.Message = "Nguồn gốc bộ phận không hợp lệ";
            return result;
        }

        // A null override is allowed and means "use the type's default". Zero or a negative value
        // is rejected, because ToItem would report it as the effective lifespan.
        if (param.LifespanKmOverride.HasValue && param.LifespanKmOverride.Value <= 0)
        {
            result.Result = Result.Warning;
            result.Message = "Tuổi thọ riêng theo km phải là số lớn hơn 0, hoặc để trống";
            return result;
        }

        if (param.LifespanMonthsOverride.HasValue && param.LifespanMonthsOverride.Value <= 0)
        {
            result.Result = Result.Warning;
            result.Message = "Tuổi thọ riêng theo tháng phải là số lớn hơn 0, hoặc để trống";
            return result;
        }

        var position = (ComponentPosition)param.Position;

        // Receives param.Id so that, on update, the component does not count as occupying its own
        // slot.
        var positionError = await ValidatePosition(componentType, position, param.TruckId, param.Id);
        if (positionError is not null)
            return positionError;

        try
        {
            // A positive Id means update. The lookup goes through the scope, so a component on
            // another agency's truck is treated as not found even though the target truck passed
            // GetTruckInScope.
            if (param.Id > 0)
            {
                var existing = await BuildScopedQuery(scope)
                    .FirstOrDefaultAsync(x => x.Component.Id == param.Id);

                if (existing is null)
                {
                    result.Result = Result.Warning;
                    result.Message = "Không tìm thấy bộ phận trong phạm vi quản lý";
                    return result;
                }

                var component = existing.Component;

                component.TruckId = param.TruckId;
                component.ComponentTypeId = param.ComponentTypeId;
                component.Position = position;

                // Installed date and odometer change only when supplied, so a null keeps the
                // stored values.
                if (param.InstalledDate != null)
                    component.InstalledDate = param.InstalledDate.Value;

                if (param.InstalledOdo != null)
                    component.InstalledOdo = param.InstalledOdo;

                if (param.Source > 0)
                    component.Source = (ComponentSource)param.Source;

                // Overrides, Note and IsActive are always overwritten, so sending null clears an
                // override and falls back to the type default.
                component.LifespanKmOverride = param.LifespanKmOverride;
                component.LifespanMonthsOverride = param.LifespanMonthsOverride;
                component.Note = param.Note;
                component.IsActive = param.IsActive;

                // For a factory-new part, the factory install fields mirror the current install
                // values on each save, so they follow later edits to the date or odometer.
                if (component.Source == ComponentSource.FactoryNew)
                {
                    component.FactoryInstalledDate = component.InstalledDate;
                    component.FactoryInstalledOdo = component.InstalledOdo;
                }

                component.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);

                await _componentRepository.UpdateAsync(component);
                result.Message = "Cập nhật bộ phận thành công";
                return result;
            }

            // Missing values get defaults on create. The installed date falls back to the current
            // time, and the source falls back to FactoryNew.
            var entity = new TruckComponent
            {
                TruckId = param.TruckId,
                ComponentTypeId = param.ComponentTypeId,
                Position = position,
                InstalledDate = param.InstalledDate ?? DateTimeHelper.CurrentTime(),
                InstalledOdo = param.InstalledOdo,
                Source = param.Source > 0 ? (ComponentSource)param.Source : ComponentSource.FactoryNew,
                LifespanKmOverride = param.LifespanKmOverride,
                LifespanMonthsOverride = param.LifespanMonthsOverride,
                Note = param.Note,
                IsActive = param.IsActive
            };

            // With no odometer given, the truck's current reading from the odo service is used.
            if (entity.InstalledOdo is null)
                entity.InstalledOdo = (await _truckOdoService.GetCurrentOdoAsync(param.TruckId, null)).Odo;

            if (entity.Source == ComponentSource.FactoryNew)
            {
                entity.FactoryInstalledDate = entity.InstalledDate;
                entity.FactoryInstalledOdo = entity.InstalledOdo;
            }

            entity.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);

            await _componentRepository.InsertAsync(entity);
            result.Message = "Gắn bộ phận thành công";
        }
        catch (Exception ex)
        {
            result.Result = Result.Error;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Bulk-creates one component per matching active component type for a truck. With explicit
    /// ComponentTypeIds it uses those types, otherwise every active type that does not require a
    /// position. Types already active on the truck are skipped silently, and position-bound types
    /// are skipped and named in the message, because no single position can be chosen for them.
    /// </summary>
    public async Task<BaseResult> InitForTruck(TruckComponentInitModel param, MaintenanceAgencyScope scope)
    {
        var result = new BaseResult { Result = Result.Success };

        if (param is null || param.TruckId <= 0)
        {
            result.Result = Result.Warning;
            result.Message = "Chưa chọn xe cần khởi tạo bộ phận";
            return result;
        }

        if (scope is null || scope.SeesNothing)
        {
            result.Result = Result.Warning;
            result.Message = "Người dùng không thuộc đơn vị nào";
            return result;
        }

        var truck = await GetTruckInScope(param.TruckId, scope);
        if (truck is null)
        {
            result.Result = Result.Warning;
            result.Message = "Không tìm thấy xe trong phạm vi quản lý";
            return result;
        }

        var typeQuery = _componentTypeRepository.Query().Where(x => x.IsActive);

        if (param.ComponentTypeIds is not null && param.ComponentTypeIds.Any())
        {
            var wantedIds = param.ComponentTypeIds;
            typeQuery = typeQuery.Where(x => wantedIds.Contains(x.Id));
        }
        else
        {
            // Without a list, position-bound types are excluded in the query itself, so the
            // skipped list can only fill when the caller names such types.
            typeQuery = typeQuery.Where(x => !x.RequiresPosition);
        }

        var types = await typeQuery.OrderBy(x => x.SortOrder).ToListAsync();
        if (!types.Any())
        {
            result.Result = Result.Warning;
            result.Message = "Không có loại bộ phận nào phù hợp để khởi tạo";
            return result;
        }

        // Only active components count as existing, so a type whose only component was deactivated
        // gets a new one.
        var existedTypeIds = await _componentRepository.Query()
            .Where(x => x.TruckId == param.TruckId && x.IsActive)
            .Select(x => x.ComponentTypeId)
            .Distinct()
            .ToListAsync();

        // Date and odometer are resolved once and shared by all new components, so the odo service
        // is called at most once per init.
        var installedDate = param.InstalledDate ?? DateTimeHelper.CurrentTime();
        var installedOdo = param.InstalledOdo
            ?? (await _truckOdoService.GetCurrentOdoAsync(param.TruckId, null)).Odo;

        var source = param.Source > 0 ? (ComponentSource)param.Source : ComponentSource.FactoryNew;

        var toCreate = new List<TruckComponent>();
        var skipped = new List<string>();

        foreach (var type in types)
        {
            // Checked before RequiresPosition, so a position-bound type that is already installed
            // is neither created nor listed as skipped.
            if (existedTypeIds.Contains(type.Id)) continue;

            if (type.RequiresPosition)
            {
                skipped.Add(type.Name);
                continue;
            }

            var component = new TruckComponent
            {
                TruckId = param.TruckId,
                ComponentTypeId = type.Id,
                Position = ComponentPosition.None,
                InstalledDate = installedDate,
                InstalledOdo = installedOdo,
                Source = source,
                FactoryInstalledDate = source == ComponentSource.FactoryNew ? installedDate : (DateTimeOffset?)null,
                FactoryInstalledOdo = source == ComponentSource.FactoryNew ? installedOdo : (int?)null,
                IsActive = true
            };

            component.UpdateCommonInt(param.UpdatedBy, param.UpdatedByUserName);
            toCreate.Add(component);
        }

        // The skip note is appended to both the "nothing created" and the success message. For
        // example, with 2 position-bound types named it reports a count of 2 and both names.
        var ghiChuBoQua = skipped.Any()
            ? $" Bỏ qua {skipped.Count} loại gắn theo vị trí ({string.Join(", ", skipped)}) — phải gắn tay từng vị trí."
            : string.Empty;

        // Having nothing to create is still a Success, not a Warning.
        if (!toCreate.Any())
        {
            result.Message = "Xe đã có đủ bộ phận theo danh mục, không tạo thêm." + ghiChuBoQua;
            return result;
        }

        try
        {
            // All new components are passed to InsertAsync in one call.
            await _componentRepository.InsertAsync(toCreate);
            result.Message = $"Đã khởi tạo {toCreate.Count} bộ phận cho xe {truck.LicensePlate}." + ghiChuBoQua;
        }
        catch (Exception ex)
        {
            result.Result = Result.Error;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Deletes a component only if it is visible in the scope and no TruckMaintLink refers to it.
    /// Otherwise a Warning tells the user to mark it as removed instead.
    /// </summary>
    public async Task<BaseResult> Delete(int id, MaintenanceAgencyScope scope, int userId, string userName)
    {
        var result = new BaseResult { Result = Result.Success };

        if (scope is null || scope.SeesNothing)
        {
            result.Result = Result.Warning;
            result.Message = "Người dùng không thuộc đơn vị nào";
            return result;
        }

        var existing = await BuildScopedQuery(scope)
            .FirstOrDefaultAsync(x => x.Component.Id == id);

        if (existing is null)
        {
            result.Result = Result.Warning;
            result.Message = "Không tìm thấy bộ phận trong phạm vi quản lý";
            return result;
        }

        // The check uses id directly, after the scoped lookup has confirmed that this id exists
        // within scope.
        bool hasMaintHistory = await _truckMaintLinkRepository.Query()
            .AnyAsync(x => x.TruckComponentId == id);

        if (hasMaintHistory)
        {
            result.Result = Result.Warning;
            result.Message = "Bộ phận đã có lịch sử bảo dưỡng, không xoá được. Hãy chuyển sang trạng thái đã tháo.";
            return result;
        }

        try
        {
            var component = existing.Component;
            // Stamps the acting user on the entity before it is passed to DeleteAsync.
            component.UpdateCommonInt(userId, userName);
            await _componentRepository.DeleteAsync(component);
            result.Message = "Xoá bộ phận thành công";
        }
        catch (Exception ex)
        {
            result.Result = Result.Error;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Returns true only when the truck exists and belongs to an agency in the scope.
    /// </summary>
    public async Task<bool> IsTruckInScope(int truckId, MaintenanceAgencyScope scope)
    {
        if (scope is null || scope.SeesNothing || truckId <= 0)
            return false;

        var truck = await GetTruckInScope(truckId, scope);
        return truck is not null;
    }

    /// <summary>
    /// The two joins are inner joins, so a component whose truck or component type row is missing
    /// never appears in any read, update or delete. An unrestricted scope returns every joined row;
    /// otherwise a row is kept only when its truck's AgencyId is in scope.AgencyIds. The query is
    /// only composed here and runs when a caller enumerates it.
    /// </summary>
    private IQueryable<ScopedComponent> BuildScopedQuery(MaintenanceAgencyScope scope)
    {
        var component = _componentRepository.Query();
        var truck = _truckRepository.Query();
        var type = _componentTypeRepository.Query();

        var joined = component
            .Join(truck, component => component.TruckId, truck => truck.Id, (component, truck) => new { component, truck })
            .Join(type, h => h.component.ComponentTypeId, type => type.Id, (h, type) => new ScopedComponent
            {
                Component = h.component,
                Truck = h.truck,
                ComponentType = type
            });

        if (scope.IsUnrestricted)
            return joined;

        // Copying to a local lets the Where capture the id list itself rather than the scope
        // object.
        var allowedAgencyIds = scope.AgencyIds;
        return joined.Where(x => allowedAgencyIds.Contains(x.Truck.AgencyId));
    }

    /// <summary>
    /// Applies the same agency rule as BuildScopedQuery, but to the truck table alone, so a truck
    /// with no components can still be found. Returns null for a non-positive id, an empty scope,
    /// or a truck outside the scope.
    /// </summary>
    private async Task<Truck?> GetTruckInScope(int truckId, MaintenanceAgencyScope scope)
    {
        if (truckId <= 0 || scope is null || scope.SeesNothing)
            return null;

        var query = _truckRepository.Query().Where(x => x.Id == truckId);

        if (!scope.IsUnrestricted)
        {
            var allowedAgencyIds = scope.AgencyIds;
            query = query.Where(x => allowedAgencyIds.Contains(x.AgencyId));
        }

        return await query.FirstOrDefaultAsync();
    }

    /// <summary>
    /// Returns null when the position is acceptable, or a Warning result to return as is. Types
    /// that require a position must have one, and other types must use None. A real position must
    /// also be free: no other active component of the same type may sit at the same position on the
    /// same truck.
    /// </summary>
    private async Task<BaseResult?> ValidatePosition(TruckComponentType componentType, ComponentPosition position, int truckId, int currentId)
    {
        if (componentType.RequiresPosition && position == ComponentPosition.None)
        {
            return new BaseResult
            {
                Result = Result.Warning,
                Message = $"Loại bộ phận '{componentType.Name}' phải chọn vị trí trên xe"
            };
        }

        if (!componentType.RequiresPosition && position != ComponentPosition.None)
        {
            return new BaseResult
            {
                Result = Result.Warning,
                Message = $"Loại bộ phận '{componentType.Name}' không gắn theo vị trí"
            };
        }

        // Non-positional parts skip the occupancy check, so any number of them may be active on
        // one truck.
        if (position == ComponentPosition.None) return null;

        // Excluding currentId lets an update keep its own slot. On create the Id is not positive,
        // so no stored row is excluded. Inactive components do not occupy a slot.
        bool occupied = await _componentRepository.Query().AnyAsync(x =>
            x.TruckId == truckId &&
            x.ComponentTypeId == componentType.Id &&
            x.Position == position &&
            x.IsActive &&
            x.Id != currentId);

        if (occupied)
        {
            return new BaseResult
            {
                Result = Result.Warning,
                Message = $"Vị trí này trên xe đã có '{componentType.Name}' đang lắp"
            };
        }

        return null;
    }

    /// <summary>
    /// Maps a component plus the joined plate, type name and type defaults into the item. Position
    /// and source are exposed both as int and as their enum description.
    /// </summary>
    private static TruckComponentItem ToItem(
        TruckComponent component,
        string licensePlate,
        string componentTypeName,
        int? defaultLifespanKm,
        int? defaultLifespanMonths)
    {
        var item = new TruckComponentItem
        {
            Id = component.Id,
            TruckId = component.TruckId,
            LicensePlate = licensePlate,
            ComponentTypeId = component.ComponentTypeId,
            ComponentTypeName = componentTypeName,
            Position = (int)component.Position,
            PositionName = component.Position.GetDescription(),
            InstalledDate = component.InstalledDate,
            InstalledOdo = component.InstalledOdo,
            Source = (int)component.Source,
            SourceName = component.Source.GetDescription(),
            LifespanKmOverride = component.LifespanKmOverride,
            LifespanMonthsOverride = component.LifespanMonthsOverride
        };

        var effectiveKm = component.LifespanKmOverride;
        // The effective lifespan is the component override if set, otherwise the type default. For
        // example, with an override of 30000 and a default of 50000 it gives 30000; with no
        // override it gives 50000; with neither it stays null.
        int? effectiveKmValue = effectiveKm.HasValue ? effectiveKm : defaultLifespanKm;
        item.EffectiveLifespanKm = effectiveKmValue;

        var effectiveMonths = component.LifespanMonthsOverride;
        int? effectiveMonthsValue = effectiveMonths.HasValue ? effectiveMonths : defaultLifespanMonths;
        item.EffectiveLifespanMonths = effectiveMonthsValue;

        item.Note = component.Note;
        item.IsActive = component.IsActive;
        item.CreatedTime = component.CreatedTime;
        item.UpdatedTime = component.UpdatedTime;
        item.CreatedBy = component.CreatedBy;
        item.CreatedByUserName = component.CreatedByUserName;
        item.UpdatedBy = component.UpdatedBy;
        item.UpdatedByUserName = component.UpdatedByUserName;

        return item;
    }

    /// <summary>
    /// Accepts any value whose text form is an int. Null, empty or non-numeric text gives 0, which
    /// the callers treat as "no filter".
    /// </summary>
    private static int ReadInt(object? value)
    {
        if (value is null) return 0;
        return int.TryParse(value.ToString(), out var result) ? result : 0;
    }

    /// <summary>
    /// Returns null rather than false when the value is missing or is not "true" or "false",
    /// ignoring case, so callers can leave the filter off.
    /// </summary>
    private static bool? ReadBool(object? value)
    {
        if (value is null) return null;
        return bool.TryParse(value.ToString(), out var result) ? result : (bool?)null;
    }

    /// <summary>
    /// A named type instead of an anonymous one, so BuildScopedQuery can return it as IQueryable
    /// and callers can keep filtering on its three parts. The null! defaults only satisfy
    /// nullability checks, because the join always sets every property.
    /// </summary>
    private class ScopedComponent
    {
        public TruckComponent Component { get; set; } = null!;
        public Truck Truck { get; set; } = null!;
        public TruckComponentType ComponentType { get; set; } = null!;
    }
}

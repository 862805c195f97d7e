/*
 * Handles admin management of dashboard widget definitions and their permission links, all through
 * the injected LadaDbContext. Search and GetById read widgets and skip soft-deleted rows and
 * soft-deleted permission links. CreateOrUpdate, Delete and ChangeStatus change tracked entities
 * and commit each change with a single SaveChangesAsync. Deletion is soft: rows get IsDeleted set
 * instead of being removed, and link rows are revived rather than duplicated. Every write sets
 * audit fields through Stamp, and CreateOrUpdate checks the JSON settings with the two TryValidate
 * helpers before it touches the database.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Dashboards;
using Lada.Framework.Data.Domains.Dashboards;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards;

public class WidgetAdminService : IWidgetAdminService
{
    private readonly LadaDbContext _dbContext;

    public WidgetAdminService(LadaDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<SmartTableResult<WidgetAdminItem>> Search(SmartTableParam param)
    {
        // The filtered Include loads only live permission links, and ThenInclude brings in each
        // link's Permission so its name can be projected.
        var query = _dbContext.Set<DashboardWidget>()
            .Include(w => w.WidgetPermissions.Where(p => !p.IsDeleted))
                .ThenInclude(p => p.Permission)
            .Where(w => !w.IsDeleted);

        // Filter nhanh theo globalSearch
        string keyword = param?.Search?.PredicateObject?["globalSearch"]?.ToString();
        // The keyword comes from the globalSearch entry of the table's predicate object, so a null
        // param or a missing entry leaves the query unfiltered.
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query = query.Where(w =>
                w.Code.Contains(keyword) ||
                w.Name.Contains(keyword) ||
                w.GroupName.Contains(keyword));
        }

        // Id is the last tie-breaker, so widgets that share a group and sort value still keep a
        // fixed order across pages.
        var ordered = query.OrderBy(w => w.GroupName).ThenBy(w => w.SortOrder).ThenBy(w => w.Id);

        // The projection checks IsDeleted and a null Permission again and sorts the names, so each
        // row carries an alphabetical list of live permission names.
        return await ordered.ToSmartTableResultAsync(param, w => new WidgetAdminItem
        {
            Id = w.Id,
            Code = w.Code,
            Name = w.Name,
            Type = w.Type,
            GroupName = w.GroupName,
            RefreshSeconds = w.RefreshSeconds,
            DefaultWidth = w.DefaultWidth,
            IsActive = w.IsActive,
            SortOrder = w.SortOrder,
            PermissionNames = w.WidgetPermissions
                .Where(p => !p.IsDeleted && p.Permission != null)
                .Select(p => p.Permission.Name)
                .OrderBy(name => name)
                .ToList(),
        });
    }

    public async Task<WidgetAdminModel?> GetById(int id)
    {
        // Returns null for a missing id and also for a soft-deleted widget; the filtered Include
        // keeps revoked links out of PermissionIds.
        var widget = await _dbContext.Set<DashboardWidget>()
            .Include(w => w.WidgetPermissions.Where(p => !p.IsDeleted))
            .Where(w => w.Id == id && !w.IsDeleted)
            .FirstOrDefaultAsync();

        if (widget == null) return null;

        return new WidgetAdminModel
        {
            Id = widget.Id,
            Code = widget.Code,
            Name = widget.Name,
            Description = widget.Description,
            Type = widget.Type,
            GroupName = widget.GroupName,
            DefaultSettings = widget.DefaultSettings,
            SettingsSchema = widget.SettingsSchema,
            RefreshSeconds = widget.RefreshSeconds,
            DefaultWidth = widget.DefaultWidth,
            IsActive = widget.IsActive,
            SortOrder = widget.SortOrder,
            PermissionIds = widget.WidgetPermissions.Select(p => p.PermissionId).ToList(),
        };
    }

    public async Task<BaseResult> CreateOrUpdate(WidgetAdminModel model, int userId, string userName)
    {
        // The checks run in order: name, then DefaultSettings, then SettingsSchema. The first
        // failure is returned and nothing is saved.
        if (model == null || string.IsNullOrWhiteSpace(model.Name))
        {
            return new BaseResult { Result = Result.Fail, Message = "Thiếu tên widget" };
        }

        // Blank settings pass the check but leave the normalized value null, so saving with a
        // blank DefaultSettings or SettingsSchema clears the stored value.
        if (!TryValidateJsonObject(model.DefaultSettings, out var normalizedDefault))
        {
            return new BaseResult { Result = Result.Fail, Message = "DefaultSettings không phải JSON object hợp lệ" };
        }
        if (!TryValidateJsonArray(model.SettingsSchema, out var normalizedSchema))
        {
            return new BaseResult { Result = Result.Fail, Message = "SettingsSchema không phải JSON mảng hợp lệ" };
        }

        DashboardWidget? widget;
        // A positive Id means an update. Code is assigned only on create, so an update never
        // changes it.
        if (model.Id > 0)
        {
            widget = await _dbContext.Set<DashboardWidget>()
                .Where(w => w.Id == model.Id && !w.IsDeleted)
                .FirstOrDefaultAsync();
            if (widget == null)
            {
                return new BaseResult { Result = Result.Fail, Message = "Widget không tồn tại" };
            }
        }
        else
        {
            // Code phải unique
            var code = model.Code?.Trim().ToLowerInvariant() ?? string.Empty;
            // Code is trimmed and lowercased before the uniqueness check, so " Sales " and "sales"
            // collide; soft-deleted widgets do not block reuse of a code.
            if (string.IsNullOrWhiteSpace(code))
            {
                return new BaseResult { Result = Result.Fail, Message = "Thiếu mã widget (Code)" };
            }
            var exists = await _dbContext.Set<DashboardWidget>()
                .AnyAsync(w => !w.IsDeleted && w.Code == code);
            if (exists)
            {
                return new BaseResult { Result = Result.Fail, Message = $"Mã widget '{code}' đã tồn tại" };
            }

            widget = new DashboardWidget { Code = code };
            // Stamp runs again below with isNew false, and that second call only refreshes the
            // Updated fields.
            Stamp(widget, userId, userName, isNew: true);
            _dbContext.Add(widget);
        }

        widget.Name = model.Name.Trim();
        widget.Description = model.Description;
        widget.Type = model.Type?.Trim().ToLowerInvariant() ?? string.Empty;
        widget.GroupName = model.GroupName?.Trim() ?? string.Empty;
        widget.DefaultSettings = normalizedDefault;
        widget.SettingsSchema = normalizedSchema;
        // Negative refresh intervals are clamped, so -5 becomes 0. A DefaultWidth outside
        // AllowedWidths, for example 5, falls back to 6.
        widget.RefreshSeconds = Math.Max(0, model.RefreshSeconds);
        widget.DefaultWidth = AllowedWidths.Contains(model.DefaultWidth) ? model.DefaultWidth : 6;
        widget.IsActive = model.IsActive;
        widget.SortOrder = model.SortOrder;
        Stamp(widget, userId, userName, isNew: false);

        // Sync permissions
        var validPermissionIds = await _dbContext.Permissions.Where(p => !p.IsDeleted).Select(p => p.Id).ToListAsync();
        // A requested id is kept only if it names a permission that is not soft-deleted, and
        // duplicates are dropped. Inactive permissions still qualify here, unlike in
        // GetPermissionOptions.
        var wanted = (model.PermissionIds ?? new List<int>()).Distinct().Where(validPermissionIds.Contains).ToHashSet();

        // Existing links are loaded including soft-deleted ones, so a re-granted permission
        // revives its old row. A new widget has Id 0 and no links yet.
        var existingPerms = widget.Id > 0
            ? await _dbContext.Set<DashboardWidgetPermission>()
                .Where(p => p.WidgetId == widget.Id)
                .ToListAsync()
            : new List<DashboardWidgetPermission>();

        // Example: a live link for 1, a deleted link for 2, and wanted {2, 3}. Link 1 is
        // soft-deleted, link 2 is revived and removed from wanted, and only 3 is left to insert.
        // Every existing row is stamped, even an unchanged one.
        foreach (var existing in existingPerms)
        {
            if (wanted.Contains(existing.PermissionId))
            {
                existing.IsDeleted = false;
                wanted.Remove(existing.PermissionId);
            }
            else if (!existing.IsDeleted)
            {
                existing.IsDeleted = true;
            }
            Stamp(existing, userId, userName, isNew: false);
        }
        foreach (var newPermId in wanted)
        {
            var entity = new DashboardWidgetPermission { PermissionId = newPermId };
            // A new widget has no key until SaveChangesAsync, so the link is attached through the
            // navigation and EF Core fills in WidgetId on save.
            if (widget.Id > 0)
            {
                entity.WidgetId = widget.Id;
            }
            else
            {
                entity.Widget = widget;
            }
            Stamp(entity, userId, userName, isNew: true);
            _dbContext.Add(entity);
        }

        // One SaveChangesAsync commits the widget and all its link changes together.
        await _dbContext.SaveChangesAsync();
        return new BaseResult { Message = "Đã lưu widget" };
    }

    public async Task<BaseResult> Delete(int id, int userId, string userName)
    {
        // The unfiltered Include loads every link so that the live ones can be soft-deleted
        // together with the widget.
        var widget = await _dbContext.Set<DashboardWidget>()
            .Include(w => w.WidgetPermissions)
            .Where(w => w.Id == id && !w.IsDeleted)
            .FirstOrDefaultAsync();
        if (widget == null)
        {
            return new BaseResult { Result = Result.Fail, Message = "Widget không tồn tại" };
        }
        widget.IsDeleted = true;
        Stamp(widget, userId, userName, isNew: false);
        foreach (var perm in widget.WidgetPermissions.Where(p => !p.IsDeleted))
        {
            perm.IsDeleted = true;
            Stamp(perm, userId, userName, isNew: false);
        }
        await _dbContext.SaveChangesAsync();
        return new BaseResult { Message = "Đã xoá widget" };
    }

    public async Task<BaseResult> ChangeStatus(int id, int userId, string userName)
    {
        var widget = await _dbContext.Set<DashboardWidget>()
            .Where(w => w.Id == id && !w.IsDeleted)
            .FirstOrDefaultAsync();
        if (widget == null)
        {
            return new BaseResult { Result = Result.Fail, Message = "Widget không tồn tại" };
        }
        // This flips the flag rather than setting it, so two calls return the widget to its
        // original state.
        widget.IsActive = !widget.IsActive;
        Stamp(widget, userId, userName, isNew: false);
        await _dbContext.SaveChangesAsync();
        return new BaseResult { Message = widget.IsActive ? "Đã bật widget" : "Đã tắt widget" };
    }

    public async Task<List<PermissionOptionItem>> GetPermissionOptions()
    {
        // Offers only active, non-deleted permissions, sorted by name.
        return await _dbContext.Permissions
            .Where(p => !p.IsDeleted && p.IsActive)
            .OrderBy(p => p.Name)
            .Select(p => new PermissionOptionItem { Id = p.Id, Name = p.Name })
            .ToListAsync();
    }

    /// <summary>
    /// Created fields are set only when isNew is true. Updated fields are set on every call, and a
    /// null userName is stored as an empty string.
    /// </summary>
    private static void Stamp(Lada.Framework.Data.Domains.BaseEntities.BaseEntity entity, int userId, string userName, bool isNew)
    {
        if (isNew)
        {
            entity.CreatedTime = DateTimeOffset.Now;
            entity.CreatedBy = userId;
            entity.CreatedByUserName = userName ?? string.Empty;
        }
        entity.UpdatedTime = DateTimeOffset.Now;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName ?? string.Empty;
    }

    /// <summary>
    /// Any parse failure returns false. On success the original string is kept as it is, not
    /// reformatted; blank input returns true and leaves normalized null.
    /// </summary>
    private static bool TryValidateJsonObject(string? json, out string normalized)
    {
        normalized = null!;
        if (string.IsNullOrWhiteSpace(json)) return true; // null/empty cho phép
        try
        {
            JObject.Parse(json);
            normalized = json;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Works the same way as TryValidateJsonObject, but the input must parse as a JSON array.
    /// </summary>
    private static bool TryValidateJsonArray(string? json, out string normalized)
    {
        normalized = null!;
        if (string.IsNullOrWhiteSpace(json)) return true;
        try
        {
            JArray.Parse(json);
            normalized = json;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// These are the only DefaultWidth values CreateOrUpdate keeps; any other value becomes 6.
    /// </summary>
    private static readonly int[] AllowedWidths = { 3, 4, 6, 8, 12 };
}

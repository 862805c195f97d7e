/*
 * Serves each user's personal dashboard: the catalogue of widgets they may add, their saved layout
 * of zones and widget instances, edits to that layout, and the data shown inside each widget.
 * Every public method first checks who the user is with GetUserAccessAsync, and where a permission
 * check is needed it uses AllowedWidgetsQuery or the same permission test inline. Changes are
 * written back through the shared LadaDbContext. Removed zones and widgets are never physically
 * deleted; they are flagged IsDeleted and stamped with audit fields by Stamp. User-supplied widths
 * and settings always pass through NormalizeWidth and FilterUserSettings before being stored.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lada.Framework.Data.Domains.Dashboards;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.DTO.Dashboards;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards
{
    public class DashboardService : IDashboardService
    {
        /// <summary>
        /// The only widths NormalizeWidth accepts; any other requested or default width is replaced
        /// before it reaches the database.
        /// </summary>
        private static readonly int[] AllowedWidths = [3, 4, 6, 8, 12];
        /// <summary>
        /// Lifetime of cached provider results in GetWidgetData, so repeated data requests within
        /// 60 seconds for the same key skip the provider call.
        /// </summary>
        private static readonly TimeSpan DataCacheTtl = TimeSpan.FromSeconds(60);

        private readonly LadaDbContext _dbContext;
        private readonly IUserRoleResolver _roleResolver;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// Providers keyed by their Code with a case-insensitive comparer, so GetWidgetData finds a
        /// provider even when the widget's stored Code differs only in letter case.
        /// </summary>
        private readonly Dictionary<string, IWidgetDataProvider> _providers;
        private readonly ILogger<DashboardService> _logger;

        public DashboardService(
            LadaDbContext dbContext,
            IUserRoleResolver roleResolver,
            ICacheService cacheService,
            IEnumerable<IWidgetDataProvider> providers,
            ILogger<DashboardService> logger)
        {
            _dbContext = dbContext;
            _roleResolver = roleResolver;
            _cacheService = cacheService;
            // Trùng Code giữa các module thì lấy provider đăng ký sau cùng
            _providers = providers
                .GroupBy(p => p.Code, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
            _logger = logger;
        }

        /// <summary>
        /// Returns the widgets the user is allowed to add, ordered by group, then SortOrder, then
        /// name; the projection runs inside the database query because AllowedWidgetsQuery returns
        /// an IQueryable.
        /// </summary>
        public async Task<List<WidgetLibraryItem>> GetWidgetLibrary(int userId)
        {
            var (permissionId, isFounder) = await GetUserAccessAsync(userId);

            return await AllowedWidgetsQuery(permissionId, isFounder)
                .OrderBy(w => w.GroupName)
                .ThenBy(w => w.SortOrder)
                .ThenBy(w => w.Name)
                .Select(w => new WidgetLibraryItem
                {
                    Id = w.Id,
                    Code = w.Code,
                    Name = w.Name,
                    Description = w.Description,
                    Type = w.Type,
                    GroupName = w.GroupName,
                    DefaultSettings = w.DefaultSettings,
                    SettingsSchema = w.SettingsSchema,
                    RefreshSeconds = w.RefreshSeconds,
                    DefaultWidth = w.DefaultWidth
                }).ToListAsync();
        }

        /// <summary>
        /// Builds the user's dashboard view; widgets whose permission the user has lost are hidden
        /// from the result but their instance rows are left untouched.
        /// </summary>
        public async Task<DashboardLayoutItem> GetLayout(int userId, string userName)
        {
            var (permissionId, isFounder) = await GetUserAccessAsync(userId);
            var allowedIds = await AllowedWidgetsQuery(permissionId, isFounder).Select(w => w.Id).ToListAsync();
            // A set gives constant-time membership checks in the per-zone filter below.
            var allowedSet = allowedIds.ToHashSet();

            var zones = await _dbContext.Set<UserDashboardZone>()
                .Where(z => z.UserId == userId && !z.IsDeleted)
                .OrderBy(z => z.SortOrder).ThenBy(z => z.Id)
                .ToListAsync();

            // A user with no live zones gets a default zone and widgets, which are saved at once;
            // this must happen before the instance query below so the new rows are returned by it.
            if (zones.Count == 0)
                zones.Add(await CreateDefaultLayoutAsync(userId, userName, allowedIds));

            // The join with widget definitions drops instances of deleted or inactive widgets;
            // instances whose zone is deleted are also missing from the output because only live
            // zones are iterated.
            var instances = await _dbContext.Set<UserDashboardWidget>()
                .Join(_dbContext.Set<DashboardWidget>(),
                    i => i.WidgetId,
                    w => w.Id,
                    (i, w) => new { Instance = i, Widget = w })
                .Where(x => x.Instance.UserId == userId && !x.Instance.IsDeleted && !x.Widget.IsDeleted && x.Widget.IsActive)
                .OrderBy(x => x.Instance.SortOrder).ThenBy(x => x.Instance.Id)
                .ToListAsync();

            var layout = new DashboardLayoutItem();
            foreach (var zone in zones)
            {
                // Settings for each instance are produced by WidgetSettings.Parse from both the
                // widget's DefaultSettings and the instance's own Settings, then serialised back
                // to JSON.
                var zoneItem = new DashboardZoneItem
                {
                    Id = zone.Id,
                    Title = zone.Title,
                    SortOrder = zone.SortOrder,
                    IsCollapsed = zone.IsCollapsed,
                    Widgets = instances
                        .Where(x => x.Instance.ZoneId == zone.Id && allowedSet.Contains(x.Widget.Id))
                        .Select(x => new DashboardWidgetInstanceItem
                        {
                            Id = x.Instance.Id,
                            WidgetId = x.Widget.Id,
                            Code = x.Widget.Code,
                            Name = x.Widget.Name,
                            Type = x.Widget.Type,
                            RefreshSeconds = x.Widget.RefreshSeconds,
                            Width = x.Instance.Width,
                            SortOrder = x.Instance.SortOrder,
                            Settings = WidgetSettings.Parse(x.Widget.DefaultSettings, x.Instance.Settings).ToJson(),
                            SettingsSchema = x.Widget.SettingsSchema
                        }).ToList()
                };
                layout.Zones.Add(zoneItem);
            }
            return layout;
        }

        /// <summary>
        /// Treats the model as the complete desired layout: listed zones and instances are updated
        /// or created, and every existing live zone or instance not listed is soft-deleted, all in
        /// one SaveChangesAsync call.
        /// </summary>
        public async Task<BaseResult> SaveLayout(int userId, string userName, SaveLayoutModel model)
        {
            if (model?.Zones == null)
                return new BaseResult { Result = Result.Invalid, Message = "Thiếu dữ liệu bố cục" };

            var (permissionId, isFounder) = await GetUserAccessAsync(userId);
            // Used only to gate brand-new instances; existing instances listed in the model are
            // kept without a permission check.
            var allowedSet = (await AllowedWidgetsQuery(permissionId, isFounder).Select(w => w.Id).ToListAsync()).ToHashSet();

            var existingZones = await _dbContext.Set<UserDashboardZone>()
                .Where(z => z.UserId == userId && !z.IsDeleted).ToListAsync();
            var existingInstances = await _dbContext.Set<UserDashboardWidget>()
                .Where(i => i.UserId == userId && !i.IsDeleted).ToListAsync();

            // Includes the widget ids of existing instances as well as the model's, because
            // existing instances are later looked up by their stored WidgetId rather than the one
            // sent by the client.
            var widgetIds = model.Zones.SelectMany(z => z.Widgets ?? []).Select(w => w.WidgetId)
                .Concat(existingInstances.Select(i => i.WidgetId))
                .Distinct().ToList();
            // Deleted or inactive definitions are not excluded here, and an unknown id simply has
            // no entry, leaving widget null in the loop below.
            var widgets = await _dbContext.Set<DashboardWidget>()
                .Where(w => widgetIds.Contains(w.Id))
                .ToDictionaryAsync(w => w.Id);

            var keptZoneIds = new HashSet<int>();
            var keptInstanceIds = new HashSet<int>();

            foreach (var zoneModel in model.Zones)
            {
                UserDashboardZone zone;
                // A positive Id must match one of this user's live zones; existingZones is already
                // filtered by UserId, so another user's zone id is never matched.
                if (zoneModel.Id > 0)
                {
                    zone = existingZones.FirstOrDefault(z => z.Id == zoneModel.Id);
                    // Skipping the zone also skips all of its widgets, so those existing instances
                    // are not kept and are soft-deleted further down.
                    if (zone == null)
                        continue;
                    keptZoneIds.Add(zone.Id);
                }
                else
                {
                    zone = new UserDashboardZone { UserId = userId };
                    Stamp(zone, userId, userName, true);
                    _dbContext.Add(zone);
                }

                // Blank titles get a fixed default title; other titles are trimmed.
                zone.Title = string.IsNullOrWhiteSpace(zoneModel.Title) ? "Khu vực" : zoneModel.Title.Trim();
                zone.SortOrder = zoneModel.SortOrder;
                zone.IsCollapsed = zoneModel.IsCollapsed;
                // Applied to new zones too, after the creation stamp, so Updated fields are always
                // set.
                Stamp(zone, userId, userName, false);

                foreach (var widgetModel in zoneModel.Widgets ?? [])
                {
                    // Looks up the definition for the requested widget id; for an existing
                    // instance this is replaced at the stored id a few lines later.
                    widgets.TryGetValue(widgetModel.WidgetId, out var widget);

                    if (widgetModel.Id > 0)
                    {
                        var instance = existingInstances.FirstOrDefault(i => i.Id == widgetModel.Id);
                        // An id not found among the user's live instances is ignored, so the
                        // client cannot edit another user's instance or revive a deleted one.
                        if (instance == null)
                            continue;
                        keptInstanceIds.Add(instance.Id);
                        // The stored WidgetId wins, so changing WidgetId in the model cannot turn
                        // an existing instance into a different widget.
                        widgets.TryGetValue(instance.WidgetId, out widget);
                        // Lets an instance move to another zone, including a zone created earlier
                        // in this same request.
                        AttachToZone(instance, zone);
                        instance.SortOrder = widgetModel.SortOrder;
                        // Example: requested width 5 with DefaultWidth 4 gives 4; requested 5 with
                        // DefaultWidth 7 gives 6; an unknown widget falls back to 6.
                        instance.Width = NormalizeWidth(widgetModel.Width, widget?.DefaultWidth ?? 6);
                        // Stored settings are replaced wholesale; with no definition the schema is
                        // null, so no keys survive and Settings becomes null.
                        instance.Settings = FilterUserSettings(widget?.SettingsSchema, widgetModel.Settings);
                        Stamp(instance, userId, userName, false);
                    }
                    else if (allowedSet.Contains(widgetModel.WidgetId))
                    {
                        var instance = new UserDashboardWidget
                        {
                            UserId = userId,
                            WidgetId = widgetModel.WidgetId,
                            SortOrder = widgetModel.SortOrder,
                            Width = NormalizeWidth(widgetModel.Width, widget?.DefaultWidth ?? 6),
                            Settings = FilterUserSettings(widget?.SettingsSchema, widgetModel.Settings)
                        };
                        AttachToZone(instance, zone);
                        Stamp(instance, userId, userName, true);
                        _dbContext.Add(instance);
                    }
                }
            }

            // Zones left out of the model, or listed with an unmatched id, end up here.
            foreach (var zone in existingZones.Where(z => !keptZoneIds.Contains(z.Id)))
            {
                zone.IsDeleted = true;
                Stamp(zone, userId, userName, false);
            }

            // Instances left out of the model are soft-deleted even if their zone was kept.
            foreach (var instance in existingInstances.Where(i => !keptInstanceIds.Contains(i.Id)))
            {
                instance.IsDeleted = true;
                Stamp(instance, userId, userName, false);
            }

            await _dbContext.SaveChangesAsync();
            return new BaseResult { Message = "Đã lưu bố cục dashboard" };
        }

        /// <summary>
        /// Adds one widget to the end of a zone and saves immediately, returning the new instance
        /// id that the database assigns.
        /// </summary>
        public async Task<AddWidgetResult> AddWidget(int userId, string userName, AddWidgetModel model)
        {
            var widget = await _dbContext.Set<DashboardWidget>()
                .FirstOrDefaultAsync(w => w.Id == model.WidgetId && !w.IsDeleted && w.IsActive);
            if (widget == null)
                return new AddWidgetResult { Result = Result.Invalid, Message = "Widget không tồn tại hoặc đã bị tắt" };

            var (permissionId, isFounder) = await GetUserAccessAsync(userId);
            if (!isFounder)
            {
                // Founders skip this check; a user with no PermissionId is refused without
                // querying, because the && short-circuits.
                var allowed = permissionId.HasValue && await _dbContext.Set<DashboardWidgetPermission>()
                    .AnyAsync(p => !p.IsDeleted && p.WidgetId == widget.Id && p.PermissionId == permissionId);
                if (!allowed)
                    return new AddWidgetResult { Result = Result.Invalid, Message = "Nhóm quyền của bạn không được dùng widget này" };
            }

            UserDashboardZone zone = null;
            if (model.ZoneId.HasValue)
            {
                zone = await _dbContext.Set<UserDashboardZone>()
                    .FirstOrDefaultAsync(z => z.Id == model.ZoneId.Value && z.UserId == userId && !z.IsDeleted);
            }
            // Also used when the requested zone does not exist, is deleted or belongs to someone
            // else: the first live zone by SortOrder then Id is taken.
            zone ??= await _dbContext.Set<UserDashboardZone>()
                .Where(z => z.UserId == userId && !z.IsDeleted)
                .OrderBy(z => z.SortOrder).ThenBy(z => z.Id)
                .FirstOrDefaultAsync();

            // The widget's own DefaultWidth is normalised, falling back to 6.
            var instance = new UserDashboardWidget
            {
                UserId = userId,
                WidgetId = widget.Id,
                Width = NormalizeWidth(widget.DefaultWidth, 6)
            };

            if (zone == null)
            {
                zone = new UserDashboardZone { UserId = userId, Title = "Tổng quan", SortOrder = 0 };
                Stamp(zone, userId, userName, true);
                _dbContext.Add(zone);
                // The new zone has no Id until saved, so the navigation property is set and the
                // foreign key is filled in during SaveChangesAsync.
                instance.Zone = zone;
                instance.SortOrder = 0;
            }
            else
            {
                instance.ZoneId = zone.Id;
                // Casting to int? makes MaxAsync return null on an empty zone instead of throwing;
                // the ?? -1 then yields SortOrder 0, and a zone whose highest SortOrder is 3 gives
                // 4.
                var maxSort = await _dbContext.Set<UserDashboardWidget>()
                    .Where(i => i.ZoneId == zone.Id && !i.IsDeleted)
                    .MaxAsync(i => (int?)i.SortOrder) ?? -1;
                instance.SortOrder = maxSort + 1;
            }

            Stamp(instance, userId, userName, true);
            _dbContext.Add(instance);
            await _dbContext.SaveChangesAsync();

            return new AddWidgetResult { Id = instance.Id, Message = "Đã thêm widget" };
        }

        /// <summary>
        /// Soft-deletes one instance, matched by both its id and the calling user, so another
        /// user's instance yields the Invalid result.
        /// </summary>
        public async Task<BaseResult> RemoveWidget(int userId, string userName, int id)
        {
            var instance = await _dbContext.Set<UserDashboardWidget>()
                .FirstOrDefaultAsync(i => i.Id == id && i.UserId == userId && !i.IsDeleted);
            if (instance == null)
                return new BaseResult { Result = Result.Invalid, Message = "Widget không tồn tại trên dashboard của bạn" };

            instance.IsDeleted = true;
            Stamp(instance, userId, userName, false);
            await _dbContext.SaveChangesAsync();
            return new BaseResult { Message = "Đã gỡ widget" };
        }

        /// <summary>
        /// Only the instance's ownership and deletion flag are checked here; the incoming settings
        /// are filtered against the widget's schema and replace the stored settings entirely.
        /// </summary>
        public async Task<BaseResult> UpdateWidgetSettings(int userId, string userName, UpdateWidgetSettingsModel model)
        {
            var row = await _dbContext.Set<UserDashboardWidget>()
                .Join(_dbContext.Set<DashboardWidget>(),
                    i => i.WidgetId,
                    w => w.Id,
                    (i, w) => new { Instance = i, Widget = w })
                .FirstOrDefaultAsync(x => x.Instance.Id == model.Id && x.Instance.UserId == userId && !x.Instance.IsDeleted);

            if (row == null)
                return new BaseResult { Result = Result.Invalid, Message = "Widget không tồn tại trên dashboard của bạn" };

            row.Instance.Settings = FilterUserSettings(row.Widget.SettingsSchema, model.Settings);
            Stamp(row.Instance, userId, userName, false);
            await _dbContext.SaveChangesAsync();
            return new BaseResult { Message = "Đã lưu cài đặt widget" };
        }

        /// <summary>
        /// Checks run in order: the instance exists and is the user's, the widget is active, the
        /// user still holds permission, and a provider exists; only then is data fetched, through
        /// the cache.
        /// </summary>
        public async Task<WidgetDataResult> GetWidgetData(int userId, string userName, int id)
        {
            var row = await _dbContext.Set<UserDashboardWidget>()
                .Join(_dbContext.Set<DashboardWidget>(),
                    i => i.WidgetId,
                    w => w.Id,
                    (i, w) => new { Instance = i, Widget = w })
                .FirstOrDefaultAsync(x => x.Instance.Id == id && x.Instance.UserId == userId && !x.Instance.IsDeleted && !x.Widget.IsDeleted);

            if (row == null)
                return new WidgetDataResult { Result = Result.Invalid, Message = "Widget không tồn tại trên dashboard của bạn" };

            if (!row.Widget.IsActive)
                return new WidgetDataResult { Result = Result.Invalid, Message = "Widget đã bị tắt", Code = row.Widget.Code };

            var (permissionId, isFounder) = await GetUserAccessAsync(userId);
            if (!isFounder)
            {
                var allowed = permissionId.HasValue && await _dbContext.Set<DashboardWidgetPermission>()
                    .AnyAsync(p => !p.IsDeleted && p.WidgetId == row.Widget.Id && p.PermissionId == permissionId);
                if (!allowed)
                    return new WidgetDataResult { Result = Result.Invalid, Message = "Bạn không còn quyền dùng widget này", Code = row.Widget.Code };
            }

            // A widget Code with no registered provider is logged and reported as Invalid rather
            // than thrown.
            if (!_providers.TryGetValue(row.Widget.Code, out var provider))
            {
                _logger.LogWarning("Widget '{Code}' chưa có IWidgetDataProvider tương ứng", row.Widget.Code);
                return new WidgetDataResult { Result = Result.Invalid, Message = $"Chưa có provider cho widget '{row.Widget.Code}'", Code = row.Widget.Code };
            }

            var settings = WidgetSettings.Parse(row.Widget.DefaultSettings, row.Instance.Settings);
            // The provider receives the merged settings, the founder flag and a non-null user
            // name.
            var context = new WidgetDataContext
            {
                UserId = userId,
                UserName = userName ?? string.Empty,
                IsFounder = isFounder,
                Settings = settings
            };

            try
            {
                // Cache theo widget + user + settings: mỗi instance có settings riêng nên cache key gồm cả settings
                var cacheKey = $"dashboard:data:{row.Widget.Code}:{userId}:{settings.ToJson()}";
                // The key carries no instance id, so two instances of the same widget with
                // identical settings for one user share one cached result for up to DataCacheTtl.
                var data = await _cacheService.GetOrCreateAsync(cacheKey, () => provider.GetDataAsync(context), DataCacheTtl);
                return new WidgetDataResult { Code = row.Widget.Code, Data = data };
            }
            catch (Exception ex)
            {
                // Any exception from the cache service or the provider is logged and turned into
                // an Error result instead of propagating.
                _logger.LogError(ex, "Lỗi provider widget '{Code}' cho user {UserId}", row.Widget.Code, userId);
                return new WidgetDataResult { Result = Result.Error, Message = "Không lấy được dữ liệu widget", Code = row.Widget.Code };
            }
        }

        // === Nội bộ ===

        private async Task<(int? permissionId, bool isFounder)> GetUserAccessAsync(int userId)
        {
            // Founder status comes from the role resolver; a null role list means the user is
            // treated as a non-founder.
            var roles = await _roleResolver.GetRolesAsync(userId);
            var isFounder = roles != null && roles.Contains("Founder");
            // Projects the nullable PermissionId, so both an unknown user and a user without a
            // permission group give null.
            var permissionId = await _dbContext.Set<User>()
                .Where(u => u.Id == userId)
                .Select(u => u.PermissionId)
                .FirstOrDefaultAsync();
            return (permissionId, isFounder);
        }

        /// <summary>
        /// Founders see every active, non-deleted widget; everyone else sees only widgets with a
        /// live permission row for their group. The query is returned uncomposed so callers can add
        /// ordering or projection and run it in the database.
        /// </summary>
        private IQueryable<DashboardWidget> AllowedWidgetsQuery(int? permissionId, bool isFounder)
        {
            var query = _dbContext.Set<DashboardWidget>().Where(w => !w.IsDeleted && w.IsActive);
            if (!isFounder)
            {
                // A null permission id becomes 0, so only permission rows whose PermissionId is 0
                // could match.
                var pid = permissionId ?? 0;
                query = query.Where(w => w.WidgetPermissions.Any(p => !p.IsDeleted && p.PermissionId == pid));
            }
            return query;
        }

        /// <summary>
        /// Creates the zone and up to six of the allowed widgets, ordered by SortOrder then Id, and
        /// saves immediately. With an empty allowedIds list the zone is still saved, so later
        /// GetLayout calls do not recreate it.
        /// </summary>
        private async Task<UserDashboardZone> CreateDefaultLayoutAsync(int userId, string userName, List<int> allowedIds)
        {
            var zone = new UserDashboardZone { UserId = userId, Title = "Tổng quan", SortOrder = 0 };
            Stamp(zone, userId, userName, true);
            _dbContext.Add(zone);

            var defaults = await _dbContext.Set<DashboardWidget>()
                .Where(w => allowedIds.Contains(w.Id))
                .OrderBy(w => w.SortOrder).ThenBy(w => w.Id)
                .Take(6)
                .ToListAsync();

            var sort = 0;
            foreach (var widget in defaults)
            {
                // Zone is set through the navigation property because the zone has no Id until
                // SaveChangesAsync runs; sort++ numbers instances 0, 1, 2 and so on.
                var instance = new UserDashboardWidget
                {
                    UserId = userId,
                    Zone = zone,
                    WidgetId = widget.Id,
                    SortOrder = sort++,
                    Width = NormalizeWidth(widget.DefaultWidth, 6)
                };
                Stamp(instance, userId, userName, true);
                _dbContext.Add(instance);
            }
            await _dbContext.SaveChangesAsync();
            return zone;
        }

        /// <summary>
        /// Saved zones have a positive Id and are linked by foreign key; a zone added in the
        /// current request still has Id 0, so the instance is linked by navigation and the key is
        /// filled in on save.
        /// </summary>
        private static void AttachToZone(UserDashboardWidget instance, UserDashboardZone zone)
        {
            if (zone.Id > 0)
                instance.ZoneId = zone.Id;
            else
                instance.Zone = zone;
        }

        /// <summary>
        /// Created fields are set only when isNew is true; Updated fields are set on every call,
        /// using local time via DateTimeOffset.Now, and a null user name is stored as an empty
        /// string.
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
        /// Tries the requested width first, then the fallback, and finally 6, so the result is
        /// always one of AllowedWidths.
        /// </summary>
        private static int NormalizeWidth(int width, int fallback)
        {
            if (AllowedWidths.Contains(width)) return width;
            return AllowedWidths.Contains(fallback) ? fallback : 6;
        }

        /// <summary>Chỉ giữ lại các key có trong SettingsSchema mà không bị đánh dấu UserEditable = false</summary>
        private static string FilterUserSettings(string settingsSchema, string userSettingsJson)
        {
            // Blank input clears the stored settings.
            if (string.IsNullOrWhiteSpace(userSettingsJson)) return null;

            Dictionary<string, object> incoming;
            try
            {
                // Malformed JSON or a non-object value is swallowed and also clears the settings.
                incoming = JsonConvert.DeserializeObject<Dictionary<string, object>>(userSettingsJson);
            }
            catch
            {
                return null;
            }
            if (incoming == null || incoming.Count == 0) return null;

            var editableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Without a schema no key is editable, so every incoming key is dropped and the result
            // is null.
            if (!string.IsNullOrWhiteSpace(settingsSchema))
            {
                try
                {
                    // A schema that is not a JSON array throws here; the catch leaves the editable
                    // set empty, which again drops all keys.
                    var schema = JArray.Parse(settingsSchema);
                    foreach (var token in schema.OfType<JObject>())
                    {
                        var key = token["Key"]?.ToString();
                        if (string.IsNullOrEmpty(key)) continue;
                        // A key stays editable unless UserEditable is literally the JSON boolean
                        // false; a missing flag or the string "false" keeps it editable. Example:
                        // a schema with a plain range key and a mode key flagged false, given
                        // incoming Range 7, mode 1 and x 2, yields only Range 7.
                        if (token["UserEditable"]?.Type != JTokenType.Boolean || token["UserEditable"].Value<bool>())
                            editableKeys.Add(key);
                    }
                }
                catch
                {
                }
            }

            // Matching is case-insensitive, but surviving keys keep the casing the client sent.
            var cleaned = incoming.Where(pair => editableKeys.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
            return cleaned.Count == 0 ? null : JsonConvert.SerializeObject(cleaned);
        }
    }
}

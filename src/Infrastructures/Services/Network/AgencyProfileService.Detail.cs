/*
 * Assembles the full detail view of one agency profile for display or editing. It first builds the
 * agency's publish context, then runs the publish precondition checks against it, and reuses that
 * context for the core agency record, city, ward, opening hours and coverage count. Related rows
 * (hour exceptions, routes, staff, media and, when the scope allows, pending change requests) are
 * loaded one query after another, all filtered by the profile's agency id. The results are then
 * mapped into a single detail object, together with the precondition outcome and permission flags
 * derived from the scope and the current publish status.
 */
using System.Linq;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    /// <summary>
    /// Returns the detail item for one profile; the scope decides whether pending change requests
    /// are loaded and which permission flags are set.
    /// </summary>
    private async Task<AgencyProfileDetailItem> BuildDetailAsync(Lada.Framework.Data.Domains.Network.AgencyProfile profile, AgencyProfileScope scope)
    {
        // The context builder takes a batch of agency ids and returns a lookup keyed by agency id;
        // only this profile's agency is requested here.
        var contexts = await BuildPublishContextsAsync([profile.AgencyId]);
        // If the builder returned no entry for this agency, a bare context holding only the
        // profile is used, so the later steps still run instead of failing on a missing key.
        var context = contexts.GetValueOrDefault(profile.AgencyId) ?? new AgencyPublishContext
        {
            Profile = profile,
        };
        // Preconditions are computed from the same context that the detail is built from, so the
        // publish check and the displayed data describe the same state.
        var preconditions = await RunPreconditionsAsync(context);
        // Agency can be null, for example with the fallback context; every later use checks for
        // null, and the core item then carries only the id.
        var agency = context.Agency;

        // A ParentId of zero or less is treated as having no parent and skips the query; a parent
        // id whose row is not found also yields null.
        var parentName = agency != null && agency.ParentId > 0
            ? await _agencyRepo.Query()
                .Where(a => a.Id == agency.ParentId)
                .Select(a => a.Name)
                .FirstOrDefaultAsync()
            : null;

        // Same pattern as the parent lookup: a ManagerId of zero or less gives no manager name,
        // and only the FullName column is fetched.
        var managerName = agency != null && agency.ManagerId > 0
            ? await _userRepo.Query()
                .Where(u => u.Id == agency.ManagerId)
                .Select(u => u.FullName)
                .FirstOrDefaultAsync()
            : null;

        // Exceptions are sorted by date so the list reads chronologically.
        var exceptions = await _exceptionRepo.Query()
            .Where(e => e.AgencyId == profile.AgencyId)
            .OrderBy(e => e.Date)
            .ToListAsync();

        // SortOrder gives the display order, and Id breaks ties so the order stays stable when two
        // routes share a SortOrder.
        var routes = await _routeRepo.Query()
            .Where(r => r.AgencyId == profile.AgencyId)
            .OrderBy(r => r.SortOrder)
            .ThenBy(r => r.Id)
            .ToListAsync();

        // Duplicate product ids are removed so each product is looked up once; routes for products
        // 5, 5 and 7 give [5, 7].
        var productIds = routes
            .Select(r => r.ProductId)
            .Distinct()
            .ToArray();

        var products = await ServicePagesQuery()
            .Where(p => productIds.Contains(p.ProductId))
            .ToListAsync();

        // When there are no routes the name query is skipped and an empty map is used; a route
        // whose product has no name entry gets a null ProductName.
        var productNames = productIds.Length == 0
            ? new Dictionary<int, string>()
            : await _productRepo.Query()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);
        // Staff is loaded before the change requests are mapped because SummaryOf takes the staff
        // list to build each summary.
        var staff = await _staffRepo.Query()
            .Where(s => s.AgencyId == profile.AgencyId)
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Id)
            .ToListAsync();

        // Media is grouped by role first, then ordered by SortOrder within each role.
        var media = await _mediaRepo.Query()
            .Where(m => m.AgencyId == profile.AgencyId)
            .OrderBy(m => m.Role)
            .ThenBy(m => m.SortOrder)
            .ToListAsync();

        // Without read permission for the scope, the result is an empty collection, so the detail
        // always carries a list rather than null.
        var pendingChanges = CanReadChangeRequests(scope)
            ? await _changeRequestRepo.Query()
                .Where(r =>
                    r.AgencyId == profile.AgencyId &&
                    r.Status == AgencyChangeRequestStatus.Pending)
                .OrderBy(r => r.Id)
                .ToListAsync()
            : [];

        // Hours come from the shared context and are sorted by DayOfWeek here; the other lists
        // keep the order their queries produced.
        return new AgencyProfileDetailItem
        {
            PendingChangeRequests = pendingChanges
                .Select(r => new AgencyPendingChangeRequestItem
                {
                    Id = r.Id,
                    FieldGroup = r.FieldGroup,
                    Summary = SummaryOf(r, staff),
                    RequestedByUserName = r.CreatedByUserName,
                    CreatedTime = r.CreatedTime,
                })
                .ToList(),
            AgencyId = profile.AgencyId,
            ProfileId = profile.Id,
            Slug = profile.Slug,
            DisplayName = profile.DisplayName,
            FullName = AgencyProfileNaming.FullName(profile.DisplayName),
            IsHub = profile.IsHub,
            PublishStatus = profile.PublishStatus,
            PublishStatusName = Describe<AgencyPublishStatus>(profile.PublishStatus),
            PausedMessage = profile.PausedMessage,
            ClosedAt = profile.ClosedAt,
            RedirectToAgencyId = profile.RedirectToAgencyId,
            Latitude = profile.Latitude,
            Longitude = profile.Longitude,
            GooglePlaceId = profile.GooglePlaceId,
            PhoneMain = profile.PhoneMain,
            PhoneAds = profile.PhoneAds,
            ZaloOaUrl = profile.ZaloOaUrl,
            FacebookUrl = profile.FacebookUrl,
            GbpUrl = profile.GbpUrl,
            Email = profile.Email,
            Intro = profile.Intro,
            FaqJson = profile.FaqJson,
            AcceptsGoodsJson = profile.AcceptsGoodsJson,
            PriceHintJson = profile.PriceHintJson,
            CapabilitiesJson = profile.CapabilitiesJson,
            ServiceAreaNote = profile.ServiceAreaNote,
            MetaTitle = profile.MetaTitle,
            MetaDescription = profile.MetaDescription,
            OgMediaId = profile.OgMediaId,
            PublishedAt = profile.PublishedAt,
            ContentUpdatedAt = profile.ContentUpdatedAt,
            VersionNo = profile.VersionNo,
            UpdatedTime = profile.UpdatedTime,
            UpdatedByUserName = profile.UpdatedByUserName,
            Agency = agency == null ? new AgencyCoreItem { Id = profile.AgencyId } : new AgencyCoreItem
            {
                Id = agency.Id,
                Code = agency.Code ?? string.Empty,
                Name = agency.Name ?? string.Empty,
                AgencyType = agency.AgencyType,
                AgencyTypeName = Describe<Lada.Framework.Data.Domains.Categories.AgencyType>(agency.AgencyType),
                Status = agency.Status,
                StatusName = Describe<Lada.Framework.Data.Domains.Categories.AgencyStatus>(agency.Status),
                ParentId = agency.ParentId,
                ParentName = parentName,
                Address = agency.Address,
                CityId = agency.CityId,
                CityName = context.City?.Name,
                WardId = agency.WardId,
                WardName = context.Ward?.Name,
                AddressLevelType = agency.AddressLevelType,
                IsTwoLevelAddress = AgencyCorePublishPreconditions.IsTwoLevelAddress(context),
                ManagerId = agency.ManagerId,
                ManagerName = managerName,
            },
            Hours = context.Hours
                .OrderBy(h => h.DayOfWeek)
                .Select(h => new AgencyHourItem
                {
                    Id = h.Id,
                    DayOfWeek = h.DayOfWeek,
                    OpenTime = h.OpenTime,
                    CloseTime = h.CloseTime,
                    CutoffTime = h.CutoffTime,
                    IsClosed = h.IsClosed,
                })
                .ToList(),
            Exceptions = exceptions
                .Select(e => new AgencyHourExceptionItem
                {
                    Id = e.Id,
                    Date = e.Date,
                    IsClosed = e.IsClosed,
                    OpenTime = e.OpenTime,
                    CloseTime = e.CloseTime,
                    Note = e.Note,
                })
                .ToList(),
            Routes = routes.Select(r => new AgencyRouteItem
            {
                Id = r.Id,
                ProductId = r.ProductId,
                ProductName = productNames.GetValueOrDefault(r.ProductId),
                Role = r.Role,
                RoleName = Describe(r.Role),
                ScheduleNote = r.ScheduleNote,
                SortOrder = r.SortOrder,
            })
                .ToList(),
            Staff = staff.Select(s => new AgencyStaffItem
            {
                Id = s.Id,
                FullName = s.FullName,
                RoleTitle = s.RoleTitle,
                PhotoMediaId = s.PhotoMediaId,
                ShowOnWeb = s.ShowOnWeb,
                SortOrder = s.SortOrder,
            })
                .ToList(),
            Media = media.Select(m => new AgencyMediaItem
            {
                Id = m.Id,
                Role = m.Role,
                RoleName = Describe<AgencyMediaRole>(m.Role),
                FileUrl = _mediaFiles.PreviewUrl(m),
                Width = m.Width,
                Height = m.Height,
                AltText = m.AltText,
                Caption = m.Caption,
                SortOrder = m.SortOrder,
                IsRealPhoto = m.IsRealPhoto,
                IsApproved = m.IsApproved,
            })
                .ToList(),
            CoverageWardCount = context.CoverageWardCount,
            PublishCheck = new AgencyPublishCheckItem
            {
                Missing = preconditions.Missing,
                Warnings = preconditions.Warnings,
                Issues = preconditions.Issues,
                CanPublish = preconditions.CanPublish,
            },
            Permissions = AgencyProfilePermissionFlags.ForProfile(scope, profile.PublishStatus),
        };
    }
}

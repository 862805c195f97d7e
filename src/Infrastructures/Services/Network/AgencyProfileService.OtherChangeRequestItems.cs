/*
 * Turns stored agency change-request rows into display items for listing. It bulk-loads every
 * profile, agency code, route, staff member and product name that the rows touch, with one query
 * per kind, then builds each item from those in-memory lists. A local snapshot builder shows an
 * agency's current persisted state, while pending edit requests are shown from their parsed
 * payload instead. Payload parsing, target-status parsing, mapping and annotation are handled by
 * other members of the partial class.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories.Interfaces;
using Soldevel.BackEnd.Infrastructures.Constants;
using Soldevel.BackEnd.Infrastructures.DTO.Exceptions;
using Soldevel.BackEnd.Infrastructures.DTO.Inputs.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Inputs.Network.ChangeRequests;
using Soldevel.BackEnd.Infrastructures.DTO.Inputs.Network.Profile;
using Soldevel.BackEnd.Infrastructures.DTO.Inputs.Network.Staff;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Interfaces.Network;
using Soldevel.BackEnd.Infrastructures.Translations.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    /// <summary>
    /// Keeps the output in the same order as rows, one item per row. Row Ids must be distinct,
    /// because the payload map is keyed on Id and ToDictionary throws on a duplicate key.
    /// </summary>
    private async Task<List<AgencyChangeRequestItem>> BuildChangeRequestItemsAsync(
        IReadOnlyList<AgencyChangeRequest> rows)
    {
        var agencyIds = rows.Select(r => r.AgencyId).Distinct().ToArray();
        // With no rows there are no agency ids, so it returns an empty list before any query runs.
        if (agencyIds.Length == 0) return new List<AgencyChangeRequestItem>();

        // Load profiles, agencies (Code), routes và staff có liên quan.
        var profiles = await _profileRepo.Query()
            .Where(p => agencyIds.Contains(p.AgencyId))
            .ToListAsync();
        // Only Id and Code are projected; a missing agency later yields an empty Code rather than
        // an error.
        var codes = await _agencyRepo.QueryAll()
            .Where(a => agencyIds.Contains(a.Id))
            .Select(a => new { a.Id, a.Code })
            .ToListAsync();
        var routes = await _routeRepo.Query()
            .Where(r => agencyIds.Contains(r.AgencyId))
            .ToListAsync();
        var staff = await _staffRepo.Query()
            .Where(s => agencyIds.Contains(s.AgencyId))
            .ToListAsync();

        // Pre-parse payload từng row.
        var payloads = rows.ToDictionary(r => r.Id, r => ParsePayload(r.PayloadJson));

        // Collect mọi ProductId reference để bulk-load Name (cắt N+1).
        // Bao gồm: routes (persisted) + payload.Routes (intended changes — có thể thêm route mới).
        var productIds = routes.Select(r => r.ProductId)
            .Concat(payloads.Values.SelectMany(p => p?.Routes ?? new()).Select(r => r.ProductId))
            .Distinct()
            .ToArray();

        // Skips the product query when no ids were collected. A related-route product id gets a
        // name only if it also appears in a persisted or payload route, since it is not added to
        // this set.
        Dictionary<int, string> productNames = productIds.Length == 0
            ? new()
            : await _productRepo.Query()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

        AgencyProfileDetailItem BuildSnapshot(int agencyId, AgencyRouteManageStatus? targetStatus = null)
        {
            var profile = profiles.FirstOrDefault(p => p.AgencyId == agencyId);
            // An agency with no profile row still gets a snapshot, as a Draft placeholder carrying
            // only its id, so the list never fails on missing profiles.
            var detail = profile is null
                ? new AgencyProfileDetailItem { AgencyId = agencyId, Status = AgencyManageStatus.Draft }
                : AgencyMapper.ToDetailItem(profile, _mapper);
            detail.Code = codes.FirstOrDefault(c => c.Id == agencyId)?.Code ?? "";
            if (targetStatus is not null)
                detail.TargetRouteStatus = targetStatus.ToString();
            // Unknown product ids get an empty name here, unlike the null used for the
            // related-route name.
            detail.Routes = routes
                .Where(r => r.AgencyId == agencyId)
                .Select(r => new AgencyRouteModel
                {
                    ProductId = r.ProductId,
                    ProductName = productNames.GetValueOrDefault(r.ProductId, ""),
                    ProductCode = r.ProductCode ?? "",
                    IsDeclared = r.IsDeclared,
                    Status = r.Status.ToString()
                })
                .ToList();
            detail.StaffMembers = staff
                .Where(s => s.AgencyId == agencyId)
                .Select(s => new AgencyStaffMemberModel
                {
                    Name = s.Name,
                    Role = s.Role,
                    Phone = s.Phone,
                    IsContact = s.IsContact
                })
                .ToList();
            return detail;
        }

        // Pending RequestChange rows show the proposed state from their payload. ChangeRouteStatus
        // rows show the current snapshot with its target status and a route label. All other rows
        // show the current snapshot, with the target status set when the payload yields one.
        return rows.Select(r => new AgencyChangeRequestItem
        {
            Id = r.Id,
            AgencyId = r.AgencyId,
            AgencyCode = codes.FirstOrDefault(c => c.Id == r.AgencyId)?.Code ?? "",
            RequestedBy = r.RequestedBy,
            RequestedAt = r.RequestedAt,
            Type = r.Type.ToString(),
            Status = r.Status.ToString(),
            RejectionReason = r.RejectionReason,
            DecidedAt = r.DecidedAt,
            RelatedRouteProductId = r.RelatedRouteProductId,
            RelatedRouteProductName = r.RelatedRouteProductId.HasValue
                && productNames.TryGetValue(r.RelatedRouteProductId.Value, out var pn)
                ? pn
                : null,
            Detail = r.Type == AgencyChangeRequestType.RequestChange
                && r.Status == AgencyChangeRequestStatus.Pending
                ? AnnotateRequestChange(BuildPayloadDetail(payloads[r.Id]), readableRouteLabel: null)
                : r.Type == AgencyChangeRequestType.ChangeRouteStatus
                    ? AnnotateWithRouteLabel(BuildSnapshot(r.AgencyId, ParseTargetRouteStatus(ParsePayload(r.PayloadJson))), r, codes, profiles, productNames)
                    : BuildSnapshot(r.AgencyId, ParseTargetRouteStatus(ParsePayload(r.PayloadJson)))
        }).ToList();
    }
}

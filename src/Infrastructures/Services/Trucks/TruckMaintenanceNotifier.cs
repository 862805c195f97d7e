using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Notifies the assigned driver and the agency managers when a truck is due or overdue for maintenance.
///
/// Recipients:
/// <list type="bullet">
///   <item><description>The driver currently assigned to the truck.</description></item>
///   <item><description>Users of an agency whose descendant tree contains the truck's agency and who hold
///     <see cref="ManagerRole"/>, either through one of their roles or through their assigned permission.</description></item>
/// </list>
/// </summary>
public class TruckMaintenanceNotifier(
    INotificationService notificationService,
    IUserRepository<User> userRepository,
    IRepository<PermissionRole> permissionRoleRepository,
    IAgencyService agencyService) : ITruckMaintenanceNotifier
{
    /// <summary>Role name granting maintenance alerts to agency managers.</summary>
    public const string ManagerRole = "Truck.MaintenanceAlertSearch";

    /// <summary>Manager user ids cached per agency id.</summary>
    private readonly Dictionary<int, List<int>> _managerCache = new();

    /// <inheritdoc />
    public async Task<List<int>> ResolveRecipientsAsync(int agencyId, int currentDriverId)
    {
        // Driver first, then managers; ids of zero or below are dropped and duplicates removed, so
        // a driver who is also a manager gets one notification.
        var recipients = new List<int>();
        if (currentDriverId > 0) recipients.Add(currentDriverId);
        if (agencyId > 0)
        {
            recipients.AddRange(await GetManagerUserIdsAsync(agencyId));
        }
        return recipients.Where(x => x > 0).Distinct().ToList();
    }

    /// <inheritdoc />
    public async Task<int> NotifyAsync(MaintenanceAlertNotice notice)
    {
        if (notice is null) return 0;
        var recipients = await ResolveRecipientsAsync(notice.AgencyId, notice.CurrentDriverId);
        // Nothing is sent when there is no driver and no manager; the return value is the number
        // of users notified, zero here.
        if (!recipients.Any()) return 0;

        // Every level other than Overdue is sent as the due notice.
        var noticeType = notice.Level == ComponentAlertLevel.Overdue
            ? "TRUCK_MAINTENANCE_OVERDUE"
            : "TRUCK_MAINTENANCE_DUE";

        // Both Remaining and Overdue carry the same text so either template placeholder is filled;
        // null strings become empty so the payload holds no nulls.
        var payload = new Dictionary<string, string>
        {
            ["Type"] = noticeType,
            ["LicensePlate"] = notice.LicensePlate ?? string.Empty,
            ["ComponentName"] = notice.ComponentName ?? string.Empty,
            ["Remaining"] = notice.RemainingText ?? string.Empty,
            ["Overdue"] = notice.RemainingText ?? string.Empty,
            ["TruckId"] = notice.TruckId.ToString(),
        };

        await notificationService.SendToUsersAsync(noticeType, recipients, payload, null, null);
        return recipients.Count;
    }

    //==============================================
    #region Private Methods

    /// <summary>
    /// Gets the ids of users belonging to an agency whose tree contains <paramref name="agencyId"/>
    /// and who hold <see cref="ManagerRole"/> through a role or through their assigned permission.
    /// </summary>
    private async Task<List<int>> GetManagerUserIdsAsync(int agencyId)
    {
        // Results are cached per agency for the life of this instance, including empty lists, so
        // role or assignment changes are not seen until a new notifier is created.
        if (_managerCache.TryGetValue(agencyId, out var cached)) return cached;

        // Loads every user with an agency, not just users of the truck's agency, because a manager
        // may sit in any ancestor agency.
        var assignments = await userRepository.Query()
                .Where(x => x.AgencyId.HasValue && x.AgencyId.Value > 0)
                .Select(x => new { x.Id, AgencyId = x.AgencyId!.Value, x.PermissionId })
                .ToListAsync();
        if (!assignments.Any())
        {
            _managerCache[agencyId] = [];
            return _managerCache[agencyId];
        }

        // Agencies whose descendant tree contains the truck's agency.
        var agencyIdsInScope = new HashSet<int>();
        // One descendant lookup per distinct user agency; an agency is in scope when its own tree,
        // which is expected to include itself, contains the truck's agency.
        foreach (var id in assignments.Select(a => a.AgencyId).Distinct())
        {
            var descendants = await agencyService.GetAgencyWithDescendantIdsAsync(id);
            if (descendants != null && descendants.Contains(agencyId))
            {
                agencyIdsInScope.Add(id);
            }
        }

        var inScopeAssignments = assignments.Where(a => agencyIdsInScope.Contains(a.AgencyId)).ToList();
        if (!inScopeAssignments.Any())
        {
            _managerCache[agencyId] = [];
            return _managerCache[agencyId];
        }

        // Users holding the manager role directly.
        var userIds = inScopeAssignments.Select(a => a.Id).ToList();
        // The user id list is sent into the query as a parameter list, so its size grows with the
        // number of in-scope users.
        var roleUserIds = await userRepository.Query()
                .Where(x => userIds.Contains(x.Id)
                         && x.UserRoles.Any(ur => ur.Role.Name == ManagerRole))
                .Select(x => x.Id)
                .ToListAsync();

        // Users whose assigned permission is granted to the manager role.
        var permissionIds = inScopeAssignments.Where(a => a.PermissionId.HasValue && a.PermissionId.Value > 0)
            .Select(a => a.PermissionId!.Value)
            .Distinct()
            .ToList();
        List<int> managerPermissionIds;
        if (permissionIds.Any())
        {
            // Only permission ids granted to the manager role come back, so a user qualifies
            // through the permission path when their single assigned permission appears here.
            managerPermissionIds = await permissionRoleRepository.Query()
                    .Where(x => permissionIds.Contains(x.PermissionId)
                                && x.Role.Name == ManagerRole)
                    .Select(x => x.PermissionId)
                    .Distinct()
                    .ToListAsync();
        }
        else
        {
            managerPermissionIds = [];
        }

        // A HashSet keeps a user who qualifies both by role and by permission from being listed
        // twice.
        var managerIds = new HashSet<int>(roleUserIds);
        foreach (var assignment in inScopeAssignments)
        {
            if (assignment.PermissionId.HasValue && managerPermissionIds.Contains(assignment.PermissionId.Value))
            {
                managerIds.Add(assignment.Id);
            }
        }

        _managerCache[agencyId] = managerIds.ToList();
        return _managerCache[agencyId];
    }

    #endregion
}

/*
 * Reads customer activity rows through a stored procedure and limits the inactive-customer query
 * to the salesperson ids the current user may see. GetInactiveInScopeAsync asks
 * ResolveInactiveScopeAsync for a scope, returns an empty list when it is denied, and otherwise
 * passes the scope's ids to GetByActivityAsync with isActive false. An allowed scope with null ids
 * sends a null SaleIds parameter.
 */
using System.Data;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Crm;

public class CustomerActivityScope
{
    public bool Allowed { get; private set; }
    public List<int>? SaleIds { get; private set; }

    public static CustomerActivityScope Allow(List<int>? saleIds)
        => new() { Allowed = true, SaleIds = saleIds };

    /// <summary>
    /// A denied scope carries an empty list, while an allowed one may carry null.
    /// </summary>
    public static CustomerActivityScope Deny()
        => new() { Allowed = false, SaleIds = new() };
}

public class CustomerActivityService : ICustomerActivityService
{
    private const string StoreName = "sp_GetActiveCustomersBySale";
    private const string RoleCustomerSearch = "Customer.Search";

    private readonly IDbConnection _dbConnection;
    private readonly IKpiVisibilityResolver _visibility;
    private readonly IUserRoleResolver _roleResolver;

    public CustomerActivityService(
        IDbConnection dbConnection,
        IKpiVisibilityResolver visibility,
        IUserRoleResolver roleResolver)
    {
        _dbConnection = dbConnection;
        _visibility = visibility;
        _roleResolver = roleResolver;
    }

    public async Task<List<CustomerActivityItem>> GetByActivityAsync(
        DateTimeOffset asOfDate,
        IReadOnlyList<int>? saleIds,
        bool? isActive)
    {
        // Ids are reduced to positive, distinct and sorted values, so [5, 0, 3, 5] becomes "3,5".
        // A non-empty list with no positive id yields an empty string, not null.
        string? csv = saleIds == null || saleIds.Count == 0
            ? null
            : string.Join(",", saleIds.Where(id => id > 0).Distinct().OrderBy(id => id));

        var parameters = new DynamicParameters();
        parameters.Add("AsOfDate", asOfDate);
        parameters.Add("SaleIds", csv);
        parameters.Add("IsActive", isActive);

        var rows = await _dbConnection.QueryAsync<CustomerActivityItem>(
            StoreName,
            parameters,
            commandType: CommandType.StoredProcedure);
        return rows.ToList();
    }

    public async Task<List<CustomerActivityItem>> GetInactiveInScopeAsync(
        DateTimeOffset? asOfDate,
        int? saleId,
        CurrentUser currentUser)
    {
        var scope = await ResolveInactiveScopeAsync(saleId, currentUser);
        if (!scope.Allowed)
        {
            return new List<CustomerActivityItem>();
        }

        // A missing date falls back to the server's current local time.
        return await GetByActivityAsync(
            asOfDate ?? DateTimeOffset.Now,
            scope.SaleIds,
            isActive: false);
    }

    public async Task<CustomerActivityScope> ResolveInactiveScopeAsync(int? saleId, CurrentUser currentUser)
    {
        // Users without directory access are denied before any visibility lookup.
        if (!await CanReadCrmDirectoryAsync(currentUser.UserId))
        {
            return CustomerActivityScope.Deny();
        }

        if (await _visibility.IsFounderAsync(currentUser.UserId))
        {
            // Founders get the requested salesperson alone, or null when saleId is missing or not
            // positive.
            return CustomerActivityScope.Allow(
                saleId.HasValue && saleId.Value > 0 ? new List<int> { saleId.Value } : null);
        }

        var visible = await _visibility.GetVisibleUserIdsAsync(currentUser.UserId);
        if (visible.Count == 0)
        {
            return CustomerActivityScope.Deny();
        }

        // Non-founders get the requested id only if it is among their visible ids. With visible
        // [2, 7], saleId 7 gives [7] and saleId 9 is denied. A saleId that is missing or not
        // positive keeps every visible id.
        var scoped = saleId.HasValue && saleId.Value > 0
            ? visible.Where(id => id == saleId.Value).ToList()
            : visible;
        if (scoped.Count == 0)
        {
            return CustomerActivityScope.Deny();
        }

        return CustomerActivityScope.Allow(scoped);
    }

    /// <summary>
    /// Founders pass without a role check. Other users need the Customer.Search role.
    /// </summary>
    private async Task<bool> CanReadCrmDirectoryAsync(int userId)
    {
        if (await _visibility.IsFounderAsync(userId))
        {
            return true;
        }

        var roles = await _roleResolver.GetRolesAsync(userId);
        return roles.Contains(RoleCustomerSearch);
    }
}

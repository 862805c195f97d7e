/*
 * Builds sales revenue reports by agency, by team and by ward, a paged drill-down detail list, and
 * the filter option lists. Each report method first checks the user id and parses the filter, then
 * works out the user's visible scope in the backend from visibility, roles, the agency tree and
 * sale-manager links. It returns early when that scope cannot read anything, and otherwise sends
 * the period parameters plus the scope as CSV strings to a stored procedure through Dapper. Any
 * exception is caught, logged through Fail, and turned into one generic error message.
 */
using System.Data;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;

/// <summary>
///     Báo cáo doanh số theo bưu cục / đội nhóm / phường - đọc các procedure báo cáo, giữ phạm vi ở tầng backend.
/// </summary>
public partial class OrderRevenueDimensionReportService : IOrderRevenueDimensionReportService
{
   /// <summary>
   /// Shown to the caller for every caught exception; the exception itself only reaches the log.
   /// </summary>
   private const string LoiHeThong = "Không đọc được báo cáo doanh số, vui lòng thử lại sau.";
   private const string TenNhomKhongCoSale = "Đơn không có sale";

   /// <summary>
   /// Used only for the Dapper stored-procedure calls; the scope lookups go through the EF
   /// repositories instead.
   /// </summary>
   private readonly IDbConnection _dbConnection;
   private readonly IReconciliationVisibilityResolver _visibilityResolver;
   private readonly IUserRoleResolver _roleResolver;
   private readonly IAgencyService _agencyService;
   private readonly IRepository<Agency> _agencyRepository;
   private readonly IRepository<UserPreference> _userPreferenceRepository;
   private readonly IRepository<Location> _locationRepository;
   private readonly IUserRepository<User> _userRepository;
   private readonly ILogger<OrderRevenueDimensionReportService> _logger;

   public OrderRevenueDimensionReportService(IDbConnection dbConnection,
      IReconciliationVisibilityResolver visibilityResolver,
      IUserRoleResolver roleResolver,
      IAgencyService agencyService, IRepository<Agency> agencyRepository,
      IRepository<UserPreference> userPreferenceRepository, IRepository<Location> locationRepository,
      IUserRepository<User> userRepository, ILogger<OrderRevenueDimensionReportService> logger)
   {
      _dbConnection = dbConnection;
      _visibilityResolver = visibilityResolver;
      _roleResolver = roleResolver;
      _agencyService = agencyService;
      _agencyRepository = agencyRepository;
      _userPreferenceRepository = userPreferenceRepository;
      _locationRepository = locationRepository;
      _userRepository = userRepository;
      _logger = logger;
   }

   public async Task<OrderRevenueDimensionResult<OrderRevenueByAgencyItem>> GetByAgencyAsync(SmartTableParam param,
      int userId)
   {
      var result = new OrderRevenueDimensionResult<OrderRevenueByAgencyItem>();
      try
      {
         // On failure TryBegin has already set the warning and message, so the result is returned
         // as is.
         if (!TryBegin(param, userId, result, out var filter)) return result;

         // The include-unassigned flag is discarded because the agency procedure takes no such
         // parameter.
         var (scope, _) = await ResolveAgencyScopeAsync(userId, filter!.AgencyId);
         // An unreadable scope returns an empty result without setting a warning or message.
         if (!scope.CanRead) return result;

         var parameters = PeriodParameters(filter);
         parameters.Add("AgencyIds", scope.ToCsv());

         var items = (await _dbConnection.QueryAsync<OrderRevenueByAgencyItem>(
            "sp_GetOrderRevenueByAgency", parameters, commandType: CommandType.StoredProcedure)).ToList();
         // The deleted flag is filled in after the query, so rows for agencies deleted later still
         // appear but are marked.
         await MarkDeletedAgenciesAsync(items);
         result.Items = items;
      }
      catch (Exception ex)
      {
         Fail(result, ex, "theo bưu cục", userId);
      }

      return result;
   }

   public async Task<OrderRevenueDimensionResult<OrderRevenueByTeamItem>> GetByTeamAsync(SmartTableParam param,
      int userId)
   {
      var result = new OrderRevenueDimensionResult<OrderRevenueByTeamItem>();
      try
      {
         if (!TryBegin(param, userId, result, out var filter)) return result;

         // Bypass is the visibility resolver's Unrestricted flag, and NarrowTeam receives it as
         // its own argument.
         var (salesScope, bypass) = await ResolveSaleScopeAsync(userId);
         // The sale-to-manager map is only queried when a ManagerId of zero or more is given; a
         // null or negative ManagerId skips that database read.
         IReadOnlyDictionary<int, int>? managerOfSale =
            filter!.ManagerId is >= 0 ? await LoadManagerOfSaleAsync() : null;
         var scope = OrderRevenueDimensionScope.NarrowTeam(salesScope, managerOfSale, filter.ManagerId, bypass);
         if (!scope.CanRead) return result;

         var parameters = PeriodParameters(filter);
         parameters.Add("SaleIds", scope.SaleIdsCsv);
         parameters.Add("ManagerIds", scope.ManagerIdsCsv);
         parameters.Add("IncludeUnassigned", scope.IncludeUnassigned);

         result.Items = (await _dbConnection.QueryAsync<OrderRevenueByTeamItem>(
            "sp_GetOrderRevenueByTeam", parameters, commandType: CommandType.StoredProcedure)).ToList();
      }
      catch (Exception ex)
      {
         Fail(result, ex, "theo nhóm", userId);
      }

      return result;
   }

   public async Task<OrderRevenueDimensionResult<OrderRevenueByWardItem>> GetByWardAsync(SmartTableParam param,
      int userId)
   {
      var result = new OrderRevenueDimensionResult<OrderRevenueByWardItem>();
      try
      {
         if (!TryBegin(param, userId, result, out var filter)) return result;

         // Unlike the agency report, the ward report keeps the include-unassigned flag and passes
         // it to the procedure.
         var (scope, includeUnassigned) = await ResolveAgencyScopeAsync(userId, filter!.AgencyId);
         if (!scope.CanRead) return result;

         var parameters = PeriodParameters(filter);
         parameters.Add("AgencyIds", scope.ToCsv());
         parameters.Add("AddressType", filter.AddressType);
         parameters.Add("CityId", filter.CityId);
         parameters.Add("Keyword", filter.Keyword);
         parameters.Add("IncludeUnassigned", includeUnassigned);

         result.Items = (await _dbConnection.QueryAsync<OrderRevenueByWardItem>(
            "sp_GetOrderRevenueByWard", parameters, commandType: CommandType.StoredProcedure)).ToList();
      }
      catch (Exception ex)
      {
         Fail(result, ex, "theo phường/xã", userId);
      }

      return result;
   }

   public async Task<OrderRevenueDetailResult> GetDetailAsync(SmartTableParam param, int userId)
   {
      var result = new OrderRevenueDetailResult();
      try
      {
         // Repeats TryBegin's checks inline because the detail result is not a dimension result;
         // it also does not copy FromDate and ToDate back.
         if (userId <= 0)
         {
            result.Result = Result.Warning;
            result.Message = "Không xác định được người dùng.";
            return result;
         }

         if (!OrderRevenueDimensionFilter.TryParse(param, DateTimeOffset.UtcNow, out var filter,
                out var loi))
         {
            result.Result = Result.Warning;
            result.Message = loi;
            return result;
         }

         if (filter!.Dimension is not { } dimension)
         {
            result.Result = Result.Warning;
            result.Message = "Thiếu chiều báo cáo cần xem chi tiết.";
            return result;
         }

         // Smallest valid key for each dimension: agency (1) needs at least 1, team (2) also
         // accepts -1, and any other dimension needs at least 0. For example, dimension 2 with key
         // -1 passes, while dimension 1 with key 0 gets the warning.
         var minKey = dimension switch
         {
            1 => 1,
            2 => -1,
            _ => 0
         };
         if (filter.Key is not { } key || key < minKey)
         {
            result.Result = Result.Warning;
            result.Message = "Thiếu ô cần xem chi tiết.";
            return result;
         }

         // Role flags gate the drill-down per dimension before any scope query runs.
         var navFlags = RevenueReportNavPermissions.Resolve(await _roleResolver.GetRolesAsync(userId));
         if (!RevenueReportNavPermissions.CanViewDimension(navFlags, dimension))
         {
            result.Result = Result.Warning;
            result.Message = "Bạn không có quyền xem chi tiết báo cáo này.";
            return result;
         }

         var parameters = PeriodParameters(filter);
         parameters.Add("Dimension", dimension);
         parameters.Add("Key", key);
         parameters.Add("StatusGroup", filter.StatusGroup);
         parameters.Add("PageIndex", filter.PageIndex);
         parameters.Add("PageSize", filter.PageSize);

         switch (dimension)
         {
            case 1:
            {
               // Resolved without a requested agency, so no region expansion happens; the scope is
               // then narrowed to the single clicked key.
               var (scope, _) = await ResolveAgencyScopeAsync(userId, null);
               var narrowed = OrderRevenueDimensionScope.NarrowAgencies(scope, [key]);
               if (!narrowed.CanRead) return result;
               parameters.Add("AgencyIds", narrowed.ToCsv());
               break;
            }
            case 2:
            {
               var (salesScope, bypass) = await ResolveSaleScopeAsync(userId);
               // A key of -1 skips loading the manager map and passes null to NarrowTeam.
               IReadOnlyDictionary<int, int>? managerOfSale = key >= 0 ? await LoadManagerOfSaleAsync() : null;
               var scope = OrderRevenueDimensionScope.NarrowTeam(salesScope, managerOfSale, key, bypass);
               if (!scope.CanRead) return result;
               // Only sale ids and the unassigned flag are sent here; unlike GetByTeamAsync, no
               // ManagerIds parameter is added.
               parameters.Add("SaleIds", scope.SaleIdsCsv);
               parameters.Add("IncludeUnassigned", scope.IncludeUnassigned);
               break;
            }
            default:
            {
               // The ward branch scopes by the filter's AgencyId; the key is only passed on as the
               // Key parameter.
               var (scope, includeUnassigned) = await ResolveAgencyScopeAsync(userId, filter.AgencyId);
               if (!scope.CanRead) return result;
               parameters.Add("AgencyIds", scope.ToCsv());
               parameters.Add("AddressType", filter.AddressType);
               parameters.Add("IncludeUnassigned", includeUnassigned);
               break;
            }
         }

         result.Items = (await _dbConnection.QueryAsync<OrderRevenueDetailItem>(
            "sp_GetOrderRevenueDetail", parameters, commandType: CommandType.StoredProcedure)).ToList();
         // The total count is read from the first row's TotalItem column, so an empty page gives
         // 0.
         result.TotalRecord = result.Items.FirstOrDefault()?.TotalItem ?? 0;
      }
      catch (Exception ex)
      {
         Fail(result, ex, "chi tiết", userId);
      }

      return result;
   }

   public async Task<OrderRevenueFilterOptionsResult> GetFilterOptionsAsync(int userId)
   {
      var result = new OrderRevenueFilterOptionsResult();
      try
      {
         // A non-positive user id gets all-false flags, which leaves every option list empty.
         var navFlags = userId > 0
            ? RevenueReportNavPermissions.Resolve(await _roleResolver.GetRolesAsync(userId))
            : new RevenueReportNavFlags(false, false, false, false, false);

         // Chỉ load các danh mục mà user được xem - tránh kéo toàn bộ hệ thống về rồi lọc ở FE.
         result.Agencies = navFlags.CanViewByAgency
            ? await GetAgencyOptionsAsync()
            : [];

         // Manager options need both the team permission and a positive user id.
         if (navFlags.CanViewByTeam && userId > 0)
            result.Managers = await BuildTeamManagerOptionsAsync(userId);
         else
            result.Managers = [];

         if (navFlags.CanViewByWard)
         {
            // Cities are the locations with ParentId 0, sorted by display name. A null code or
            // name becomes an empty string.
            result.Cities = await _locationRepository.Query()
               .Where(c => c.ParentId == 0)
               .Select(c => new OrderRevenueCityOption
                  { Id = c.Id, Code = c.Code ?? string.Empty, Name = c.NameWithType ?? string.Empty })
               .OrderBy(c => c.Name)
               .ToListAsync();
         }
         else
            result.Cities = [];
      }
      catch (Exception ex)
      {
         Fail(result, ex, "bộ lọc", userId);
      }

      return result;
   }

   /// <summary>
   ///     Phạm vi bưu cục của user. Khi lọc theo một bưu cục vùng thì mở rộng xuống các bưu cục con qua cây
   ///     <c>agency.parent_id</c>; bưu cục khác chỉ lấy chính nó.
   /// </summary>
   private async Task<AgencyScopeResult> ResolveAgencyScopeAsync(int userId, int? requestedAgencyId)
   {
      // Both the visibility facts and the full agency parent list come from one load, so the
      // descendant expansion below needs no further query.
      var (facts, nodes) = await LoadAgencyFactsAsync(userId);
      IReadOnlyCollection<int>? requested = null;
      // A requested agency of region type (TM) is widened to its descendants through the loaded
      // nodes; any other id is kept as a one-element set.
      if (requestedAgencyId.HasValue)
         requested = facts.RegionAgencyIds.Contains(requestedAgencyId.Value)
            ? OrderRevenueDimensionScope.Descendants(requestedAgencyId.Value, nodes)
            : [requestedAgencyId.Value];

      // The user's base agency scope is intersected with the requested set, and the unassigned
      // flag depends on unrestricted visibility and on whether a request was made.
      return new AgencyScopeResult(OrderRevenueDimensionScope.NarrowAgencies(
            OrderRevenueDimensionScope.ResolveAgencies(facts), requested),
         OrderRevenueDimensionScope.IncludeUnassignedAgencies(facts.Unrestricted, requested));
   }

   private async Task<(OrderRevenueAgencyFacts Facts, IReadOnlyCollection<OrderRevenueAgencyNode> Nodes)>
      LoadAgencyFactsAsync(int userId)
   {
      // The agency rows are read with QueryAll and projected to id, parent and type. The same rows
      // feed both the tree nodes and the list of region ids.
      var visibility = await _visibilityResolver.ResolveAsync(userId);
      var rows = await _agencyRepository.QueryAll()
         .Select(a => new { a.Id, a.ParentId, a.AgencyType })
         .ToListAsync();
      var nodes = rows
         .Select(n => new OrderRevenueAgencyNode(n.Id, n.ParentId))
         .ToList();
      var regionIds = rows.Where(n => n.AgencyType == AgencyType.TM).Select(n => n.Id).ToList();

      // Unrestricted users get every loaded agency id and an empty managed set.
      if (visibility.Unrestricted)
      {
         return (new OrderRevenueAgencyFacts(true, rows.Select(n => n.Id).ToList(), [], regionIds), nodes);
      }

      // Otherwise the starting points are only the agencies whose ManagerId is this user.
      var ownAgencyIds = (await _agencyRepository.Query()
         .Where(a => a.ManagerId == userId)
         .Select(a => a.Id)
         .ToListAsync()).ToList();

      // Bưu cục user phụ trách mở rộng qua cây, nên một bưu cục cha tự kéo theo bưu cục con.
      var managedAgencies = new HashSet<int>();
      // Each managed agency is expanded through the agency service. The HashSet drops duplicates
      // when one managed agency lies under another.
      foreach (var agencyId in ownAgencyIds)
      foreach (var descendant in await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId))
         managedAgencies.Add(descendant);

      return (new OrderRevenueAgencyFacts(false, [], managedAgencies, regionIds), nodes);
   }

   private async Task<(OrderRevenueIdScope Scope, bool Bypass)> ResolveSaleScopeAsync(int userId)
   {
      var visibility = await _visibilityResolver.ResolveAsync(userId);
      // All user ids are loaded only for unrestricted visibility; restricted users pass null and
      // ResolveSales works from the visibility data.
      var allSaleIds = visibility.Unrestricted
         ? await _userRepository.QueryAll().Select(u => u.Id).ToListAsync()
         : null;
      return (OrderRevenueDimensionScope.ResolveSales(visibility, allSaleIds), visibility.Unrestricted);
   }

   private async Task<IReadOnlyDictionary<int, int>> LoadManagerOfSaleAsync()
   {
      // Only preferences with a positive ManagerId are loaded, so sales without a manager are
      // missing from the map.
      var rows = await _userPreferenceRepository.Query()
         .Where(p => p.ManagerId.HasValue && p.ManagerId.Value > 0)
         .Select(p => new { UserId = p.UserId, ManagerId = p.ManagerId!.Value })
         .ToListAsync();
      // If one user has several preference rows, the first row returned wins, since no ordering is
      // applied.
      return rows.GroupBy(r => r.UserId).ToDictionary(g => g.Key, g => g.First().ManagerId);
   }

   private async Task MarkDeletedAgenciesAsync(List<OrderRevenueByAgencyItem> items)
   {
      // An empty list skips the database round trip.
      if (items.Count == 0) return;

      var ids = items.Select(i => i.AgencyId).ToList();
      // One query finds the deleted agencies among all the returned ids. Items whose agency is not
      // in that set get false.
      var deleted = (await _agencyRepository.QueryAll()
            .Where(a => a.IsDeleted && ids.Contains(a.Id))
            .Select(a => a.Id)
            .ToListAsync())
         .ToHashSet();

      foreach (var item in items)
         item.AgencyIsDeleted = deleted.Contains(item.AgencyId);
   }

   /// <summary>
   /// Shared by the three dimension reports. On success it fills the out filter and echoes the
   /// parsed period into the result.
   /// </summary>
   private static bool TryBegin<TItem>(SmartTableParam param, int userId, OrderRevenueDimensionResult<TItem> result,
         out OrderRevenueDimensionFilter? filter)
      where TItem : OrderRevenueStatusAmounts
   {
      // Left null on every failure path, which is why callers use filter! only after a true
      // return.
      filter = null;
      if (userId <= 0)
      {
         result.Result = Result.Warning;
         result.Message = "Không xác định được người dùng.";
         return false;
      }

      if (!OrderRevenueDimensionFilter.TryParse(param, DateTimeOffset.UtcNow, out var parsed, out var loi))
      {
         result.Result = Result.Warning;
         result.Message = loi;
         return false;
      }

      filter = parsed;
      // Copying the parsed dates lets the caller see the actual period used, including any period
      // TryParse derived from the current UTC time.
      result.FromDate = filter.FromDate;
      result.ToDate = filter.ToDate;
      return true;
   }

   private static DynamicParameters PeriodParameters(OrderRevenueDimensionFilter filter)
   {
      var parameters = new DynamicParameters();
      // The explicit DbType keeps the offset when the date is sent to the procedure.
      parameters.Add("FromDate", filter.FromDate, DbType.DateTimeOffset);
      parameters.Add("ToDate", filter.ToDate, DbType.DateTimeOffset);
      return parameters;
   }

   /// <summary>
   /// Takes BaseResult so every result type above can share the same logging and generic error
   /// message.
   /// </summary>
   private void Fail(BaseResult result, Exception ex, string baoCao, int userId)
   {
      _logger.LogError(ex, "Đọc báo cáo doanh số {BaoCao} lỗi | UserId: {UserId}", baoCao, userId);
      result.Result = Result.Error;
      result.Message = LoiHeThong;
   }

   /// <summary>
   /// Pairs the agency scope with its include-unassigned flag, and callers deconstruct it as a
   /// tuple.
   /// </summary>
   private sealed record AgencyScopeResult(OrderRevenueIdScope Scope, bool IncludeUnassigned);
}

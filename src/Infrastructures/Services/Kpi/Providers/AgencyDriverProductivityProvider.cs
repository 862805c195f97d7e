using System.Data;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers;

/// <summary>
/// agency.driver-productivity — Hiệu suất lái xe trong chi nhánh (PickupCount + DeliveryCount).
/// Phạm vi chi nhánh lấy từ ResolveScopeAsync; truyền DANH SÁCH userId thuộc các chi nhánh
/// trong phạm vi vào sp_GetDriverProductivityReportByDate.
/// </summary>
public class AgencyDriverProductivityProvider : AgencyScopedProviderBase
{
    private const string StoreName = "sp_GetDriverProductivityReportByDate";

    private readonly IUserRepository<User> _userRepository;
    private readonly IDbConnection _dbConnection;

    public AgencyDriverProductivityProvider(
        IKpiAgencyScopeResolver scopeResolver, IUserRepository<User> userRepository, IDbConnection dbConnection)
        : base(scopeResolver)
    {
        _userRepository = userRepository;
        _dbConnection = dbConnection;
    }

    public override string Code => KpiSourceCodes.AgencyDriverProductivity;

    public override async Task<KpiActualResult> GetActualAsync(KpiActualContext context)
    {
        // Chi nhánh trong phạm vi được chốt.
        var agencyIds = await ResolveScopeAsync(context);
        // Materialised as a List so the EF query below can translate Contains into an IN list.
        var scope = agencyIds.ToList();

        // User thuộc các chi nhánh trong phạm vi — đây chính là "driver" xét hiệu suất.
        var staffIds = await _userRepository.QueryAll()
            .Where(u => u.AgencyId != null && scope.Contains(u.AgencyId.Value))
            .Select(u => u.Id)
            .Distinct()
            .ToListAsync();
        // An empty scope or branches with no users return 0 without calling the stored procedure.
        if (staffIds.Count == 0) { return KpiActualResult.From(0, BuildDetail(context, agencyIds, 0, 0, 0, 0)); }

        // DriverIds truyền dạng chuỗi CSV.
        var parameters = new DynamicParameters();
        parameters.Add("FromDate", context.FromDate);
        parameters.Add("ToDate", context.ToDate);
        // Ids are sorted and comma-joined, e.g. users 7, 3, 12 become "3,7,12".
        parameters.Add("DriverIds", string.Join(",", staffIds.OrderBy(id => id)));

        var sqlCommand = new CommandDefinition(
            StoreName,
            parameters,
            commandType: CommandType.StoredProcedure);
        var rows = (await _dbConnection.QueryAsync<DriverProductivityReportByDateItem>(sqlCommand)).ToList();

        // Chỉ số tổng (hiệu suất = pickup + delivery) + breakdown driver-level trong detail.
        var pickupCount = rows.Sum(r => r.PickupCount);
        var deliveryCount = rows.Sum(r => r.DeliveryCount);
        // activeDriverCount counts distinct DriverIds returned by the procedure, so it can be
        // below staffCount when some users have no activity in the range.
        return KpiActualResult.From(pickupCount + deliveryCount, BuildDetail(context, agencyIds, staffIds.Count, rows.Select(r => r.DriverId).Distinct().Count(), pickupCount, deliveryCount));
    }

    private static string BuildDetail(KpiActualContext context, IReadOnlyList<int> agencyIds, int staffCount, int activeDriverCount, int pickupCount, int deliveryCount) =>
        JsonConvert.SerializeObject(new
        {
            storeProcedure = StoreName,
            formula = "PickupCount + DeliveryCount",
            context.FromDate,
            context.ToDate,
            context.SubjectId,
            agencyIds,
            staffCount,
            activeDriverCount,
            pickupCount,
            deliveryCount
        });
}

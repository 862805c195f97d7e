/*
 * Reports whether the analytics deployment is in place without writing anything: it collects
 * configuration values, probes the read-only analytics login, counts analytics table rows,
 * summarises refresh history per topic, counts users holding the Analytics.Read role, and counts
 * OAuth clients granted the analytics scope. CheckAsync drives the whole check. Config keys are
 * read first, then CheckReadLoginAsync opens one read-only connection that it reuses for the table
 * counts, refresh history and the twelve-month survey. The schema version, role count and client
 * count each run in their own try/catch, so one failure becomes a sentinel value instead of
 * aborting the report.
 */
using Dapper;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.Mcp;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Kiểm tra triển khai analytics: cấu hình, login chỉ đọc, số dòng các bảng, lịch sử refresh,
/// số người dùng có role Analytics.Read và số OAuth client có scope analytics.
///
/// Chỉ đọc, không ghi; mỗi đếm tách try/catch riêng để một câu lỗi không bung cả những đếm độc lập.
/// </summary>
public sealed class AnalyticsDeployCheckService : IAnalyticsDeployCheckService
{
    /// <summary>
    /// Compared with SqlException.Number in the dbo probe; any other error number still sets
    /// dboError but leaves dboDenied false.
    /// </summary>
    public const int PermissionDeniedError = 229;

    /// <summary>
    /// Bảng analytics phải tồn tại sau lần refresh đầu. Danh sách ghim chứ không dò động.
    /// </summary>
    public static readonly string[] AnalyticsTables =
    [
        "LoadRun", "DimAgency", "DimLocation", "DimGoodsCategory", "DimVehicle", "DimRoute",
        "DimPrice", "DimFeeConfig", "ProvinceCodeMap", "ShipmentFact", "StopFact",
        "FuelFact", "HubEventFact", "ComplaintFact"
    ];

    /// <summary>
    /// Chủ đề refresh luôn hiện trong kết quả kiểm tra.
    /// </summary>
    public static readonly string[] LoadTopics = ["danh_muc", "shipments", "stops", "fuel", "hubs", "claims"];

    /// <summary>Khoá cấu hình đọc khi kiểm tra — ba khoá Analytics.* và hai khoá ContentStore.*.</summary>
    public static readonly string[] ConfigKeys =
    [
        "Analytics.ExposePersonCodes",
        "Analytics.StopGapMinutes",
        "Analytics.HubAgencyIds",
        "ContentStore.McpEnabled",
        "ContentStore.McpIpWhitelistEnabled"
    ];

    /// <summary>
    /// Injected dependencies. _settings supplies both connection strings; _db is used only for the
    /// role and OAuth client counts.
    /// </summary>
    private readonly LadaDbContext _db;
    private readonly AnalyticsMcpSettings _settings;
    private readonly McpSurfaceRegistry _surfaces;
    private readonly IAppConfigService _appConfig;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<AnalyticsDeployCheckService> _logger;

    public AnalyticsDeployCheckService(LadaDbContext db, AnalyticsMcpSettings settings,
        McpSurfaceRegistry surfaces, IAppConfigService appConfig,
        IWebHostEnvironment environment, ILogger<AnalyticsDeployCheckService> logger)
    {
        _db = db;
        _settings = settings;
        _surfaces = surfaces;
        _appConfig = appConfig;
        _environment = environment;
        _logger = logger;
    }

    /// <summary>
    /// Each sub-check catches its own errors except cancellation, so callers see
    /// OperationCanceledException only when the token fires.
    /// </summary>
    public async Task<AnalyticsDeployCheck> CheckAsync(CancellationToken cancellationToken = default)
    {
        var configs = new List<AnalyticsDeployConfig>();
        foreach (var key in ConfigKeys)
        {
            // The placeholder is passed as the fallback value, so a missing key shows up as text
            // in the report rather than as a null.
            configs.Add(new AnalyticsDeployConfig(key, await _appConfig.GetConfigValueAsync(key, "(chưa có khoá)")));
        }

        // Runs before the initializer because the login, tables, load runs and survey all come
        // from the same ReadResult.
        var read = await CheckReadLoginAsync(cancellationToken);
        return new AnalyticsDeployCheck
        {
            CheckedAt = DateTimeOffset.Now,
            Environment = _environment.EnvironmentName,
            Enabled = _settings.Enabled,
            SchemaVersion = await ReadSchemaVersionAsync(cancellationToken),
            Settings = DescribeSettings(_settings, _surfaces.Analytics),
            ReadLogin = read.Login,
            Tables = read.Tables,
            LoadRuns = read.LoadRuns,
            Role = await CountRoleAsync(cancellationToken),
            OAuthClients = await CountOAuthClientsAsync(cancellationToken),
            Configs = configs,
            Survey = read.Survey
        };
    }

    /// <summary>
    /// Both flags are negated so that true means a real connection and a real hash key are
    /// configured. StartupWarnings is materialised with ToList into a new list.
    /// </summary>
    public static AnalyticsDeploySettings DescribeSettings(AnalyticsMcpSettings settings, McpSurface surface)
    {
        return new AnalyticsDeploySettings(surface.Path, surface.Resource, surface.ResourceMetadataUrl,
            !settings.UsesFallbackConnection, !settings.UsesTemporaryHashKey, settings.StartupWarnings.ToList());
    }

    /// <summary>Kết quả đọc qua một lần mở kết nối chỉ đọc.</summary>
    private sealed record ReadResult(AnalyticsDeployReadLogin Login,
        IReadOnlyList<AnalyticsDeployTable> Tables, IReadOnlyList<AnalyticsDeployLoadRun> LoadRuns,
        AnalyticsDeploySurvey? Survey);

    /// <summary>
    /// Số đo khảo sát trên schema analytics trong mười hai tháng gần nhất; lỗi thì trả null.
    /// </summary>
    private async Task<AnalyticsDeploySurvey?> ReadSurveyAsync(SqlConnection connection,
        CancellationToken ct)
    {
        try
        {
            // AddMonths clamps the day, so a day that does not exist in the target month falls
            // back to that month's last day. The same cutoff bounds every dated query below.
            var since = DateTime.Today.AddMonths(-12);

            // Sales channels are ordered by descending count, so the most-used channel comes
            // first.
            var channels = (await connection.QueryAsync<AnalyticsDeployCount>(new CommandDefinition(@"
SELECT SalesChannel AS [Key], COUNT(*) AS [Count] FROM analytics.ShipmentFact WHERE CreatedDate >= @Since GROUP BY SalesChannel ORDER BY COUNT(*) DESC",
                new { Since = since },
                commandTimeout: 15, cancellationToken: ct))).ToList();

            // Counts locations with a positive Surcharge.
            var remoteWards = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COUNT(*) FROM analytics.DimLocation WHERE Surcharge > 0", commandTimeout: 10, cancellationToken: ct));

            var feeConfigs = (await connection.QueryAsync<AnalyticsDeployFeeConfig>(new CommandDefinition(
                "SELECT Code, Value, EffectiveFrom, EffectiveTo FROM analytics.DimFeeConfig ORDER BY Code, EffectiveFrom",
                commandTimeout: 10, cancellationToken: ct))).ToList();

            // SUM over an empty table yields NULL, and ISNULL turns that into 0 so it can map into
            // the non-nullable int tuple. The same pattern is used in the fuel and measured/single
            // queries.
            var vehicles = await connection.QuerySingleAsync<(int Active, int Inactive)>(new CommandDefinition(
                "SELECT ISNULL(SUM(CASE WHEN IsActive = 1 THEN 1 ELSE 0 END), 0), ISNULL(SUM(CASE WHEN IsActive = 0 THEN 1 ELSE 0 END), 0) FROM analytics.DimVehicle",
                commandTimeout: 10, cancellationToken: ct));

            // Reading the tuple left to right: fuel rows, distinct vehicles, rows without
            // DistanceKm, and the summed DroppedDuplicates cast to int.
            var fuel = await connection.QuerySingleAsync<(int Rows, int Vehicles, int NoOdometer, int DroppedDuplicates)>(new CommandDefinition(
                @"
SELECT COUNT(*), COUNT(DISTINCT VehicleCode), ISNULL(SUM(CASE WHEN DistanceKm IS NULL THEN 1 ELSE 0 END), 0),
       ISNULL(SUM(CAST(DroppedDuplicates AS int)), 0)
FROM analytics.FuelFact WHERE RefillDate >= @Since",
                new { Since = since }, commandTimeout: 10, cancellationToken: ct));

            // Each key has the form "AgencyId:Direction", so every agency-and-direction pair
            // appears as its own entry.
            var hubs = (await connection.QueryAsync<AnalyticsDeployCount>(new CommandDefinition(
                @"
SELECT CONCAT(AgencyId, ':', Direction) AS [Key], COUNT(*) AS [Count] FROM analytics.HubEventFact WHERE EventDate >= @Since
GROUP BY AgencyId, Direction ORDER BY AgencyId, Direction",
                new { Since = since }, commandTimeout: 10, cancellationToken: ct))).ToList();

            // Counts only hub events whose AgencyBasis is 2.
            var hubsByActor = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT COUNT(*) FROM analytics.HubEventFact WHERE EventDate >= @Since AND AgencyBasis = 2",
                new { Since = since }, commandTimeout: 10, cancellationToken: ct));

            // ComplaintType is cast to varchar so the key maps into the same string-keyed
            // AnalyticsDeployCount used for channels and hubs.
            var claims = (await connection.QueryAsync<AnalyticsDeployCount>(new CommandDefinition(
                @"
SELECT CAST(ComplaintType AS varchar(10)) AS [Key], COUNT(*) AS [Count] FROM analytics.ComplaintFact WHERE CreatedDate >= @Since
GROUP BY ComplaintType ORDER BY ComplaintType",
                new { Since = since }, commandTimeout: 10, cancellationToken: ct))).ToList();

            // Each group is one sale agency in one month: style 23 produces yyyy-mm-dd, and
            // char(7) cuts that to yyyy-mm. Measured counts the groups, and Single counts the
            // groups with exactly one distinct sale user. For example, agency 5 with two sellers
            // in one month and one seller in the next gives Measured 2 and Single 1. Cancelled
            // rows and rows without a seller are excluded.
            var (measured, single) = await connection.QuerySingleAsync<(int Measured, int Single)>(new CommandDefinition(
                @"
SELECT COUNT(*), ISNULL(SUM(CASE WHEN n = 1 THEN 1 ELSE 0 END), 0)
FROM (SELECT SaleAgencyId, CONVERT(char(7), CreatedDate, 23) AS m, COUNT(DISTINCT SaleUserCode) AS n
      FROM analytics.ShipmentFact WHERE CreatedDate >= @Since AND IsCancelled = 0 AND SaleUserCode IS NOT NULL
      GROUP BY SaleAgencyId, CONVERT(char(7), CreatedDate, 23)) g",
                new { Since = since }, commandTimeout: 15, cancellationToken: ct));

            // The arguments are positional, so their order must match the AnalyticsDeploySurvey
            // constructor.
            return new AnalyticsDeploySurvey(channels, remoteWards, feeConfigs,
                vehicles.Active, vehicles.Inactive, fuel.Rows, fuel.Vehicles,
                fuel.NoOdometer, fuel.DroppedDuplicates, hubs, hubsByActor, claims, measured, single);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failing query discards the whole survey and returns null; counts already read
            // are not returned.
            _logger.LogWarning(ex, "Analytics DeployCheck: không đọc được số đo Việc 0");
            return null;
        }
    }

    /// <summary>
    /// Fills the login, table, load-run and survey parts of the report from one connection on
    /// ReadConnectionString. When the connection cannot be opened, it returns these defaults
    /// together with an error text.
    /// </summary>
    private async Task<ReadResult> CheckReadLoginAsync(CancellationToken ct)
    {
        string? login = null, user = null, error = null;
        bool? isMember = null, canReadAnalytics = null, dboDenied = null;
        int? dboError = null;
        // A count of -1 means a table was not counted. Every table stays -1 unless the analytics
        // probe succeeds.
        var tables = AnalyticsTables.Select(t => new AnalyticsDeployTable(t, -1)).ToList();
        var loadRuns = new List<AnalyticsDeployLoadRun>();
        AnalyticsDeploySurvey? survey = null;
        try
        {
            await using var connection = new SqlConnection(_settings.ReadConnectionString);
            await connection.OpenAsync(ct);

            (login, user, var flag) = await connection.QuerySingleAsync<(string?, string?, int?)>(new CommandDefinition(
                "SELECT SUSER_SNAME(), USER_NAME(), IS_ROLEMEMBER('db_analytics_reader')", commandTimeout: 10, cancellationToken: ct));
            // A null from IS_ROLEMEMBER stays null instead of becoming false.
            isMember = flag is null ? null : flag == 1;

            try
            {
                // Only SqlException is caught here, so other failures fall through to the outer
                // catch and are recorded as the connection error.
                await connection.ExecuteScalarAsync<int>(new CommandDefinition("SELECT COUNT(*) FROM analytics.LoadRun", commandTimeout: 10, cancellationToken: ct));
                canReadAnalytics = true;
            }
            catch (SqlException ex)
            {
                canReadAnalytics = false;
                _logger.LogWarning(ex, "Analytics DeployCheck: login chỉ đọc không đọc được analytics.LoadRun");
            }

            try
            {
                // Here success is the unexpected outcome: reading dbo.Customer means the read
                // login is not restricted to analytics, so dboDenied becomes false.
                await connection.ExecuteScalarAsync<int?>(new CommandDefinition("SELECT TOP 1 1 FROM dbo.Customer", commandTimeout: 10, cancellationToken: ct));
                dboDenied = false;
            }
            catch (SqlException ex)
            {
                dboError = ex.Number;
                dboDenied = ex.Number == PermissionDeniedError;
            }

            // The three follow-up reads run only when the analytics probe succeeded. Errors in the
            // tables or load-run queries land in the outer catch; ReadSurveyAsync handles its own
            // errors.
            if (canReadAnalytics == true)
            {
                tables = await CountTablesAsync(connection, ct);
                loadRuns = await ReadLoadRunsAsync(connection, ct);
                survey = await ReadSurveyAsync(connection, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // SqlException text includes the error number so the report distinguishes, for
            // example, login failure from timeout.
            error = ex is SqlException sql ? $"SqlException {sql.Number}: {sql.Message}" : $"{ex.GetType().Name}: {ex.Message}";
            _logger.LogWarning(ex, "Analytics DeployCheck: không mở được kết nối đọc schema analytics");
        }
        // Always returns, even after an error, carrying whatever values were set before the
        // failure.
        return new ReadResult(new AnalyticsDeployReadLogin(login, user, isMember, canReadAnalytics, dboDenied, dboError, error),
            tables, loadRuns, survey);
    }

    /// <summary>
    /// Index ids 0 and 1 cover the heap or clustered index only, so nonclustered indexes do not add
    /// rows twice. Rows are summed across partitions.
    /// </summary>
    private static async Task<List<AnalyticsDeployTable>> CountTablesAsync(SqlConnection connection, CancellationToken ct)
    {
        // rowcount từ sys.partitions — không đếm từng bảng; bảng rỗng vẫn có số.
        var rows = await connection.QueryAsync<(string Name, long Rows)>(new CommandDefinition(@"
SELECT t.name, SUM(p.rows)
FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id
JOIN sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1)
WHERE s.name = 'analytics'
GROUP BY t.name", commandTimeout: 10, cancellationToken: ct));
        var byName = rows.ToDictionary(r => r.Name, r => r.Rows, StringComparer.OrdinalIgnoreCase);
        // Results follow AnalyticsTables order, and a table missing from the analytics schema
        // keeps -1.
        return AnalyticsTables.Select(t => new AnalyticsDeployTable(t, byName.TryGetValue(t, out var n) ? n : -1)).ToList();
    }

    private static async Task<List<AnalyticsDeployLoadRun>> ReadLoadRunsAsync(SqlConnection connection, CancellationToken ct)
    {
        // For every topic in LoadRun, this takes the newest run by Id, the newest successful run's
        // start time, and the newest successful run that has a CoverFrom. OUTER APPLY leaves those
        // columns null when no matching run exists.
        var rows = await connection.QueryAsync<AnalyticsDeployLoadRun>(new CommandDefinition(@"
SELECT t.Topic,
       l.Status AS LastStatus, l.StartedAt AS LastStartedAt, l.FinishedAt AS LastFinishedAt, l.[RowCount] AS LastRowCount, l.Message AS LastMessage,
       s.StartedAt AS LastSuccessAt,
       c.CoverFrom AS CoverFrom
FROM (SELECT DISTINCT Topic FROM analytics.LoadRun) t
OUTER APPLY (SELECT TOP 1 * FROM analytics.LoadRun x WHERE x.Topic = t.Topic ORDER BY x.Id DESC) l
OUTER APPLY (SELECT TOP 1 StartedAt FROM analytics.LoadRun x WHERE x.Topic = t.Topic AND x.Status = 'success' ORDER BY x.Id DESC) s
OUTER APPLY (SELECT TOP 1 CoverFrom FROM analytics.LoadRun x WHERE x.Topic = t.Topic AND x.Status = 'success' AND x.CoverFrom IS NOT NULL ORDER BY x.Id DESC) c",
            commandTimeout: 10, cancellationToken: ct));
        // Topics outside LoadTopics are dropped from the result; topics with no runs get an object
        // holding only Topic.
        var byTopic = rows.ToDictionary(r => r.Topic, StringComparer.Ordinal);
        // Sáu chủ đề luôn hiện, kể cả chủ đề chưa chạy lần nào.
        return LoadTopics.Select(t => byTopic.TryGetValue(t, out var r) ? r : new AnalyticsDeployLoadRun { Topic = t }).ToList();
    }

    /// <summary>
    /// Uses MainConnectionString, not the read login. Dapper opens and closes the unopened
    /// connection around the call.
    /// </summary>
    private async Task<string> ReadSchemaVersionAsync(CancellationToken ct)
    {
        try
        {
            await using var connection = new SqlConnection(_settings.MainConnectionString);
            // MAX over an empty VersionInfo returns NULL, which selects the empty-table message.
            return (await connection.ExecuteScalarAsync<long?>(new CommandDefinition("SELECT MAX(Version) FROM VersionInfo", commandTimeout: 10, cancellationToken: ct)))?.ToString()
                ?? "(VersionInfo rỗng — chưa migration nào chạy)";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Analytics DeployCheck: không đọc được VersionInfo");
            return "(không đọc được)";
        }
    }

    // Đếm user gán trực tiếp qua UserRole cộng user thuộc nhóm quyền có role, mỗi user một lần.
    private async Task<AnalyticsDeployRole> CountRoleAsync(CancellationToken ct)
    {
        try
        {
            // A missing role reports exists false with count 0, while a failure reports -1, so the
            // two cases stay distinguishable.
            var roleId = await _db.Set<Role>().Where(r => r.Name == "Analytics.Read").Select(r => (int?)r.Id).FirstOrDefaultAsync(ct);
            if (roleId is null) return new AnalyticsDeployRole("Analytics.Read", false, 0);
            // Direct assignments, counting only users that are not deleted.
            var direct = await _db.Set<UserRole>().Where(ur => ur.RoleId == roleId).Join(
                _db.Set<User>().Where(u => !u.IsDeleted), ur => ur.UserId, u => u.Id, (ur, u) => u.Id).ToListAsync(ct);
            // Permission groups that carry the role; deleted links are ignored.
            var groups = await _db.Set<PermissionRole>().Where(pr => pr.RoleId == roleId && !pr.IsDeleted).Select(pr => pr.PermissionId).ToListAsync(ct);
            // The group id list is sent to the database in the query, which selects non-deleted
            // users whose PermissionId is in it.
            var derived = await _db.Set<User>().Where(u => !u.IsDeleted && u.PermissionId.HasValue && groups.Contains(u.PermissionId.Value)).Select(u => u.Id).ToListAsync(ct); // lada:authz-contract:ignore — đếm nhóm quyền của người dùng Analytics.Read, không có scope liên quan
            // Distinct removes overlap: a user assigned directly and also through a group counts
            // once, so two direct users plus one derived user, one of them shared, gives 2.
            return new AnalyticsDeployRole("Analytics.Read", true, direct.Concat(derived).Distinct().Count());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Analytics DeployCheck: không đếm được role Analytics.Read");
            return new AnalyticsDeployRole("Analytics.Read", false, -1);
        }
    }

    private async Task<AnalyticsDeployClients> CountOAuthClientsAsync(CancellationToken ct)
    {
        try
        {
            // Permissions là JSON array dạng ["gt","ct","...", "scp:analytics:read"] — kéo về rồi đếm phía client.
            var perms = await _db.Set<OpenIddict.EntityFrameworkCore.Models.OpenIddictEntityFrameworkCoreApplication>()
                .Select(a => a.Permissions).ToListAsync(ct);
            var scope = "scp:analytics:read";
            // The scope is matched as a substring of the raw JSON text. Clients with null
            // Permissions are included in the total but never in the match count, so three clients
            // with one null and one matching give (3, 1).
            return new AnalyticsDeployClients(perms.Count, perms.Count(p => p is not null && p.Contains(scope, StringComparison.Ordinal)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Analytics DeployCheck: không đếm được OpenIddictApplications");
            // On failure both counts are -1.
            return new AnalyticsDeployClients(-1, -1);
        }
    }
}

/*
 * Hosts the real program in-process for the Startup tests, with each host on a database of its own
 * that is dropped on disposal. ProgramHost rewrites all three connection strings to point at that
 * database. ProgramCollection places the classes that use it in one xUnit collection.
 * ProgramStartTests covers login, wrong passwords, token refresh, notifications, construction of
 * every controller from the service container, and a first page from every SmartTableParam search.
 * Every test shares the class's single host and database.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Lada.Framework.DTO.SmartTable;
using Newtonsoft.Json.Linq;
using Npgsql;
using Soldevel.BackEnd.Infrastructures.Startup;

namespace Soldevel.BackEnd.Tests.Startup;

/// <summary>
/// The real program, hosted in-process in Development on a database of its own on the PostgreSQL
/// stand-in, which it creates at start.
/// </summary>
public sealed class ProgramHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// The database name gets a GUID in "N" form (32 hex digits, no hyphens), so every host
    /// instance starts on an empty database. SOLDEVEL_TEST_PG replaces the server settings when it
    /// is set.
    /// </summary>
    public string ConnectionString { get; } = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("SOLDEVEL_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres")
    {
        Database = $"soldevel_start_{Guid.NewGuid():N}"
    }.ConnectionString;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        // All three connection strings name the same database, so every context the program
        // registers lands in that one database.
        builder.UseSetting("ConnectionStrings:FenlelixConnection", ConnectionString);
        builder.UseSetting("ConnectionStrings:LadaConnection", ConnectionString);
        builder.UseSetting("ConnectionStrings:AnalyticsConnection", ConnectionString);
    }

    public override async ValueTask DisposeAsync()
    {
        // The program is shut down first so it releases its connections. Clearing the pools then
        // closes idle pooled connections held by this process.
        await base.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        // PostgreSQL cannot drop the database a session is connected to, so the drop runs from the
        // maintenance database "postgres".
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(ConnectionString) { Database = "postgres" }.ConnectionString);
        await connection.OpenAsync();
        // The name is double-quoted as an identifier. WITH (FORCE) ends any sessions still open on
        // the database so the drop does not fail.
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{new NpgsqlConnectionStringBuilder(ConnectionString).Database}\" WITH (FORCE)", connection);
        await drop.ExecuteNonQueryAsync();
    }
}

/// <summary>
/// The classes that host the program run one after another, each with a host of its own: Hangfire
/// keeps static state (its storage and log provider) from the host that configured it last, which
/// a host disposed beside a running one would leave behind.
/// </summary>
[CollectionDefinition(Name)]
public sealed class ProgramCollection
{
    /// <summary>
    /// Both test classes carry this name in [Collection], so xUnit never runs them in parallel.
    /// IClassFixture still gives each class its own ProgramHost.
    /// </summary>
    public const string Name = "Program";
}

[Collection(ProgramCollection.Name)]
public class ProgramStartTests : IClassFixture<ProgramHost>
{
    private const string Password = "Start-Test-9x";
    private readonly ProgramHost _host;

    public ProgramStartTests(ProgramHost host) => _host = host;

    /// <summary>
    /// Returns the raw response unchecked, so a test can inspect a refused login as well as a
    /// successful one.
    /// </summary>
    private async Task<HttpResponseMessage> LoginAsync(HttpClient client, string userName, string password)
        => await client.PostAsJsonAsync("/api/Account/Login", new { UserName = userName, Password = password, DeviceId = "test" });

    [Fact]
    public async Task A_new_Founder_logs_in_and_opens_a_Founder_endpoint()
    {
        var created = await FounderBootstrap.CreateFounderAsync(_host.Services, "founder1", "founder1@example.com", "0900000001", Password);
        Assert.True(created.Succeeded, string.Join("; ", created.Errors.Select(e => e.Description)));
        var client = _host.CreateClient();

        // Before login the client has no Authorization header, so the Founder endpoint must answer
        // 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/Role/GetRoles")).StatusCode);

        var login = JObject.Parse(await (await LoginAsync(client, "founder1", Password)).Content.ReadAsStringAsync());
        var token = (string?)login["Token"];
        Assert.False(string.IsNullOrEmpty(token), login.ToString());

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var roles = await client.GetAsync("/api/Role/GetRoles");
        Assert.Equal(HttpStatusCode.OK, roles.StatusCode);
        Assert.NotEmpty(JArray.Parse(await roles.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task A_wrong_password_gets_no_token()
    {
        await FounderBootstrap.CreateFounderAsync(_host.Services, "founder2", "founder2@example.com", "0900000002", Password);
        var login = JObject.Parse(await (await LoginAsync(_host.CreateClient(), "founder2", "Wrong-Password-1")).Content.ReadAsStringAsync());
        Assert.True(string.IsNullOrEmpty((string?)login["Token"]));
    }

    /// <summary>The refresh token outlives the access token and is taken without one, so a client renews after its access token has expired.</summary>
    [Fact]
    public async Task A_client_renews_with_the_refresh_token_alone()
    {
        await FounderBootstrap.CreateFounderAsync(_host.Services, "founder4", "founder4@example.com", "0900000004", Password);
        var login = JObject.Parse(await (await LoginAsync(_host.CreateClient(), "founder4", Password)).Content.ReadAsStringAsync());
        using (var scope = _host.Services.CreateScope())
        {
            var stored = await scope.ServiceProvider.GetRequiredService<LadaDbContext>().Set<RefreshToken>().SingleAsync(t => t.Token == (string)login["RefreshToken"]!);
            // The stored refresh token must expire more than an hour after the ExpiredTime
            // reported for the access token.
            Assert.True(stored.ExpiryDate > ((DateTimeOffset)login["ExpiredTime"]!).AddHours(1), $"{stored.ExpiryDate} {login["ExpiredTime"]}");
        }

        // A brand-new client with no Authorization header sends only the refresh token, showing
        // renewal needs no valid access token.
        var renewed = await HostedFounder.ReadAsync(await _host.CreateClient().PostAsJsonAsync("/api/Account/RefreshToken", new { RefreshToken = (string?)login["RefreshToken"], DeviceId = "test" }));
        Assert.False(string.IsNullOrEmpty((string?)renewed["Token"]), renewed.ToString());
        // Renewal issues a different refresh token instead of returning the old one.
        Assert.NotEqual((string?)login["RefreshToken"], (string?)renewed["RefreshToken"]);
    }

    /// <summary>The start adds the notification categories, so an announcement sent under one reaches its user.</summary>
    [Fact]
    public async Task An_announcement_under_a_category_the_start_added_reaches_its_user()
    {
        var (client, userId) = await HostedFounder.LogInAsync(_host, "founder.notice");
        // ScopeValue carries the founder's own id, so the announcement is addressed back to the
        // sender.
        await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/NotificationAdmin/Send", new
        { SystemName = "SYSTEM_ANNOUNCEMENT", Title = "Bảo trì tối nay 22h", Scope = 2, ScopeValue = userId.ToString() }));
        // Assert.Single requires the founder's inbox to hold exactly this one notification.
        var item = Assert.Single((await HostedFounder.ReadAsync(await client.GetAsync("/api/Notification")))["Items"]!);
        // The category display name must come from the category the start added for
        // SYSTEM_ANNOUNCEMENT.
        Assert.Equal(("Bảo trì tối nay 22h", "Thông báo chung"), ((string?)item["Title"], (string?)item["CategoryDisplayName"]));
    }

    /// <summary>Each controller is built from the program's own services, so a missing registration fails here.</summary>
    [Fact]
    public void Every_controller_resolves()
    {
        using var scope = _host.Services.CreateScope();
        var failures = new List<string>();
        // Reflection finds every concrete ControllerBase subclass in the program's assembly.
        foreach (var type in typeof(Program).Assembly.GetTypes()
                     .Where(t => !t.IsAbstract && typeof(ControllerBase).IsAssignableFrom(t)))
        {
            // ActivatorUtilities fills constructor parameters from the scope. Each failure is
            // caught and recorded so one run reports every controller that cannot be built, not
            // just the first.
            try { ActivatorUtilities.CreateInstance(scope.ServiceProvider, type); }
            catch (Exception ex) { failures.Add($"{type.Name}: {ex.GetBaseException().Message}"); }
        }
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    /// <summary>
    /// Every list screen's search (a POST taking a SmartTableParam) answers a first page to a user
    /// holding every role the endpoints name: its query runs on the database and its services
    /// resolve.
    /// </summary>
    /// <summary>Searches that run through the first commit's stored procedures or T-SQL, which only SQL Server runs.</summary>
    private static readonly string[] SqlServerOnly =
    [
        "/api/OrderFinReport/", "/api/FuelCard/ExportRefillsExcel", "/api/Cashier/Search"
    ];

    [Fact]
    public async Task Every_search_answers_a_first_page()
    {
        await FounderBootstrap.CreateFounderAsync(_host.Services, "founder3", "founder3@example.com", "0900000003", Password);
        // Routing's endpoint list is read once and used both for the role names and for the search
        // routes.
        var endpoints = _host.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>().ToList();
        using (var scope = _host.Services.CreateScope())
        {
            // Every Roles string on an AuthorizeAttribute is split on commas, trimmed and stripped
            // of empties, so "A, B" gives A and B. An attribute without Roles gives none.
            var roleNames = endpoints.SelectMany(e => e.Metadata.GetOrderedMetadata<AuthorizeAttribute>())
                .SelectMany(a => (a.Roles ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                .Distinct().ToList();
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();
            // Missing roles are created first, since AddToRolesAsync cannot add a role that does
            // not exist.
            foreach (var name in roleNames)
                if (await roles.FindByNameAsync(name) == null)
                    await roles.CreateAsync(new Role { Name = name });
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            var founder = await users.FindByNameAsync("founder3");
            // Except leaves out roles the founder already holds, which Identity would report as an
            // error.
            await users.AddToRolesAsync(founder!, roleNames.Except(await users.GetRolesAsync(founder!)));
        }
        var client = _host.CreateClient();
        var login = JObject.Parse(await (await LoginAsync(client, "founder3", Password)).Content.ReadAsStringAsync());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string?)login["Token"]);

        // A search is an action taking exactly one SmartTableParam and accepting POST. The route
        // is normalized to one leading slash, so "api/Role/Search" becomes "/api/Role/Search".
        var searches = endpoints
            .Where(e => e.Metadata.GetMetadata<ControllerActionDescriptor>() is { } action
                        && action.Parameters.Count == 1 && action.Parameters[0].ParameterType == typeof(SmartTableParam)
                        && e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods.Contains("POST") == true)
            .Select(e => "/" + e.RoutePattern.RawText!.TrimStart('/'))
            .Distinct()
            .Where(route => !SqlServerOnly.Any(route.StartsWith))
            .ToList();
        // If the filter finds nothing, the loop below would pass with nothing checked, so an empty
        // list fails here.
        Assert.NotEmpty(searches);

        var failures = new List<string>();
        foreach (var route in searches)
        {
            // The same empty first-page request for every route, with an empty Sort added.
            var response = await client.PostAsJsonAsync(route, new { Pagination = new { Start = 0, Number = 10 }, Sort = new { }, Search = new { PredicateObject = new { } } });
            if (response.StatusCode == HttpStatusCode.OK) continue;
            var body = await response.Content.ReadAsStringAsync();
            // Math.Min limits each body to 400 characters without letting the slice run past a
            // shorter body.
            failures.Add($"{route}: {(int)response.StatusCode} {body[..Math.Min(400, body.Length)]}");
        }
        // All failing routes are reported together with the count, out of how many searches ran.
        Assert.True(failures.Count == 0, $"{failures.Count} of {searches.Count} searches failed:\n" + string.Join("\n", failures));
    }
}

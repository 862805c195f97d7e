using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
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
    public string ConnectionString { get; } = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("SOLDEVEL_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres")
    {
        Database = $"soldevel_start_{Guid.NewGuid():N}"
    }.ConnectionString;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:FenlelixConnection", ConnectionString);
        builder.UseSetting("ConnectionStrings:LadaConnection", ConnectionString);
        builder.UseSetting("ConnectionStrings:AnalyticsConnection", ConnectionString);
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(ConnectionString) { Database = "postgres" }.ConnectionString);
        await connection.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{new NpgsqlConnectionStringBuilder(ConnectionString).Database}\" WITH (FORCE)", connection);
        await drop.ExecuteNonQueryAsync();
    }
}

public class ProgramStartTests : IClassFixture<ProgramHost>
{
    private const string Password = "Start-Test-9x";
    private readonly ProgramHost _host;

    public ProgramStartTests(ProgramHost host) => _host = host;

    private async Task<HttpResponseMessage> LoginAsync(HttpClient client, string userName, string password)
        => await client.PostAsJsonAsync("/api/Account/Login", new { UserName = userName, Password = password, DeviceId = "test" });

    [Fact]
    public async Task A_new_Founder_logs_in_and_opens_a_Founder_endpoint()
    {
        var created = await FounderBootstrap.CreateFounderAsync(_host.Services, "founder1", "founder1@example.com", "0900000001", Password);
        Assert.True(created.Succeeded, string.Join("; ", created.Errors.Select(e => e.Description)));
        var client = _host.CreateClient();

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

    /// <summary>Each controller is built from the program's own services, so a missing registration fails here.</summary>
    [Fact]
    public void Every_controller_resolves()
    {
        using var scope = _host.Services.CreateScope();
        var failures = new List<string>();
        foreach (var type in typeof(Program).Assembly.GetTypes()
                     .Where(t => !t.IsAbstract && typeof(ControllerBase).IsAssignableFrom(t)))
        {
            try { ActivatorUtilities.CreateInstance(scope.ServiceProvider, type); }
            catch (Exception ex) { failures.Add($"{type.Name}: {ex.GetBaseException().Message}"); }
        }
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }
}

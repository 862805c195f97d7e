/*
 * Integration tests that drive the hosted program over HTTP and through its own scoped services to
 * check who gets in and what they may do. Each test seeds users, roles or permission groups
 * through UserManager, RoleManager, IPermissionService or the DbContext inside a service scope,
 * then logs in through /api/Account/Login and calls endpoints with the returned bearer token.
 * Tests reach the permission-group API, the user-role resolver, role migration, lock and unlock,
 * SignalR negotiation, location search and the API notes. All tests of the class share one
 * ProgramHost and so one database, and data one test adds stays visible to the others.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Startup;

namespace Soldevel.BackEnd.Tests.Startup;

/// <summary>What every screen rests on: who is let in, what a request must carry, the web root, case.</summary>
[Collection(ProgramCollection.Name)]
public class FounderAccessTests : IClassFixture<ProgramHost>
{
    /// <summary>
    /// One password for every user the tests create, so LogInAsync can log any of them in without
    /// being told it.
    /// </summary>
    private const string Password = "Access-Test-9x";
    private readonly ProgramHost _host;

    public FounderAccessTests(ProgramHost host) => _host = host;

    /// <summary>
    /// Each call builds a fresh client, so every user holds a separate bearer header. A failed
    /// login fails the test with the response body as the message. The parsed login is returned so
    /// callers can read fields such as IsFounder.
    /// </summary>
    private async Task<(HttpClient Client, JObject Login)> LogInAsync(string userName)
    {
        var client = _host.CreateClient();
        var response = await client.PostAsJsonAsync("/api/Account/Login", new { UserName = userName, Password, DeviceId = "test" });
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        var login = JObject.Parse(body);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string?)login["Token"]);
        return (client, login);
    }

    /// <summary>
    /// First page of ten rows with an empty predicate, meaning no filter, for the search endpoints
    /// that take paging and a predicate.
    /// </summary>
    private static readonly object EmptySearch = new { Pagination = new { Start = 0, Number = 10 }, Search = new { PredicateObject = new { } } };

    [Fact]
    public async Task The_Founder_passes_every_role_check_and_a_driver_is_refused_what_his_group_lacks()
    {
        // The founder is made directly through the program's services, because no one exists yet
        // who could create him through the API.
        var created = await FounderBootstrap.CreateFounderAsync(_host.Services, "boss", "boss@example.com", "0900000010", Password);
        Assert.True(created.Succeeded);
        var (founder, login) = await LogInAsync("boss");
        Assert.True((bool?)login["IsFounder"]);
        Assert.Equal(HttpStatusCode.OK, (await founder.PostAsJsonAsync("/api/Role/Search", EmptySearch)).StatusCode);

        // UserManager and IPermissionService are scoped, so they come from a scope that is
        // disposed before the driver logs in over HTTP.
        using (var scope = _host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            var driver = new User { UserName = "driver1", FullName = "Tài xế", Email = "driver1@example.com", PhoneNumber = "0900000012", CreatedTime = DateTimeOffset.Now };
            Assert.True((await users.CreateAsync(driver, Password)).Succeeded);
            var permissions = scope.ServiceProvider.GetRequiredService<IPermissionService>();
            // First throws if no group named "Driver Permission" exists, so the test relies on the
            // program's start having added that group.
            var group = (await permissions.GetAllPermissionsAsync()).First(p => p.Name == "Driver Permission");
            await permissions.AssignPermissionToUserAsync(driver.Id, group.Id);
        }
        var (driverClient, _) = await LogInAsync("driver1");
        // 403 and not 401: the driver is authenticated, but his group does not grant what
        // Role/Search requires.
        Assert.Equal(HttpStatusCode.Forbidden, (await driverClient.PostAsJsonAsync("/api/Role/Search", EmptySearch)).StatusCode);

        // A browser's SignalR connection carries the token in the query.
        var anonymous = _host.CreateClient();
        // The founder's raw token, reused as the access_token query value. A JWT is made of
        // base64url parts joined by dots, so it needs no escaping in a URL.
        var token = founder.DefaultRequestHeaders.Authorization!.Parameter;
        // Without a header or query token the hub refuses negotiation. The same request with
        // access_token in the query succeeds.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("/hubs/notification/negotiate?negotiateVersion=1", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await anonymous.PostAsync($"/hubs/notification/negotiate?negotiateVersion=1&access_token={token}", null)).StatusCode);
    }

    [Fact]
    public async Task Staff_search_by_someone_without_a_branch_lists_no_staff()
    {
        await FounderBootstrap.CreateFounderAsync(_host.Services, "boss4", "boss4@example.com", "0900000017", Password);
        using (var scope = _host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            // A staff user who would appear in the list if the search ignored branches, so an
            // empty result is not merely an empty table.
            var other = new User { UserName = "staff.branch", Email = "staff.branch@example.com", PhoneNumber = "0900000015", UserType = Lada.Framework.Data.Enums.UserType.Staff, CreatedTime = DateTimeOffset.Now };
            Assert.True((await users.CreateAsync(other, Password)).Succeeded);
            var hr = new User { UserName = "hr.nobranch", Email = "hr.nobranch@example.com", PhoneNumber = "0900000016", UserType = Lada.Framework.Data.Enums.UserType.Staff, CreatedTime = DateTimeOffset.Now };
            Assert.True((await users.CreateAsync(hr, Password)).Succeeded);
            var permissions = scope.ServiceProvider.GetRequiredService<IPermissionService>();
            var group = (await permissions.GetAllPermissionsAsync()).First(p => p.Name == "HR Permission");
            await permissions.AssignPermissionToUserAsync(hr.Id, group.Id);
        }
        var (client, _) = await LogInAsync("hr.nobranch");

        var found = JObject.Parse(await (await client.PostAsJsonAsync("/api/User/SearchStaff", EmptySearch)).Content.ReadAsStringAsync());
        // The HR user has no branch, so the test expects his staff search to hold no items.
        Assert.Empty(found["Items"]!);
    }

    [Fact]
    public async Task A_screen_saves_without_the_audit_names_and_searches_ignore_case()
    {
        await FounderBootstrap.CreateFounderAsync(_host.Services, "boss2", "boss2@example.com", "0900000011", Password);
        var (client, _) = await LogInAsync("boss2");

        // The body carries only Key and Value, with no audit names, and the save must still answer
        // 200.
        var saved = await client.PostAsJsonAsync("/api/AppConfig/CreateOrUpdate", new { Key = "Test.Access", Value = "1" });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var list = JObject.Parse(await (await client.PostAsJsonAsync("/api/AppConfig/Search", EmptySearch)).Content.ReadAsStringAsync());
        // The saved key is checked through the search endpoint, not through the database.
        Assert.Contains(list["Items"]!, i => (string?)i["Key"] == "Test.Access");

        using (var scope = _host.Services.CreateScope())
        {
            // The location is written straight through the DbContext, since the test needs only a
            // row to search for.
            var db = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            db.Add(new Location { Name = "Hòa Thứ", Level = 3, UnsignCombinedName = "Phuong Hoa Thu, Quan Cam Le", CreatedTime = DateTimeOffset.Now });
            await db.SaveChangesAsync();
        }
        // The keyword decodes to lower-case "hoa thu", while the stored unaccented name has "Hoa
        // Thu" capitalized, so a match shows the search ignores case.
        var found = JArray.Parse(await client.GetStringAsync("/api/Location/LoSug?keyword=hoa%20thu&type=Ward&parentId=0"));
        Assert.Contains(found, l => (string?)l["Name"] == "Hòa Thứ");

        // The web root directory must exist on disk in the hosted program.
        Assert.True(Directory.Exists(_host.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath));
    }

    /// <summary>A role taken out of a group is taken from the group's users; a role a user holds of his own stays.</summary>
    [Fact]
    public async Task A_role_taken_out_of_a_group_leaves_its_users_and_their_own_roles_stay()
    {
        await FounderBootstrap.CreateFounderAsync(_host.Services, "boss4", "boss4@example.com", "0900000015", Password);
        using var scope = _host.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
        var roles = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();
        var permissions = scope.ServiceProvider.GetRequiredService<IPermissionService>();
        var staff = new User { UserName = "staff2", Email = "staff2@example.com", PhoneNumber = "0900000016", CreatedTime = DateTimeOffset.Now };
        Assert.True((await users.CreateAsync(staff, Password)).Succeeded);
        // Both role ids are looked up by name. The null-forgiving operator means a role the start
        // did not add fails here with a NullReferenceException.
        var (kept, removed) = ((await roles.FindByNameAsync("Agency.View"))!.Id, (await roles.FindByNameAsync("User.View"))!.Id);
        var group = await permissions.CreatePermissionAsync("Nhóm Thu Hồi", "", [kept, removed]);
        await permissions.AssignPermissionToUserAsync(staff.Id, group.Id);
        // Founder is given to the user directly, not through the group, so it must survive the
        // group change.
        await users.AddToRoleAsync(staff, "Founder");

        // The group is rewritten to hold only the kept role, which drops User.View from it.
        await permissions.UpdatePermissionRoles(new Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity.PermissionRoleModel { Id = group.Id, RoleIds = [kept] });
        var held = await scope.ServiceProvider.GetRequiredService<IUserRoleResolver>().GetRolesAsync(staff.Id);
        // Order makes the check independent of the resolver's ordering. User.View, held only
        // through the group, is gone; Agency.View from the group and the directly held Founder
        // remain.
        Assert.Equal(["Agency.View", "Founder"], held.Order());
    }

    /// <summary>Users of the old Co-Founder and Coordinator roles are moved onto the groups the role mapping names.</summary>
    [Fact]
    public async Task Old_Co_Founder_and_Coordinator_users_get_their_groups()
    {
        await FounderBootstrap.CreateFounderAsync(_host.Services, "boss5", "boss5@example.com", "0900000017", Password);
        // Index i pairs each old role with user old{i} and phone 090000002{i}: old0 with
        // Co-Founder, old1 with Coordinator.
        var oldRoles = new[] { "Co-Founder", "Coordinator" };
        using (var scope = _host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();
            for (var i = 0; i < oldRoles.Length; i++)
            {
                await roles.CreateAsync(new Role { Name = oldRoles[i] });
                var user = new User { UserName = $"old{i}", Email = $"old{i}@example.com", PhoneNumber = $"090000002{i}", CreatedTime = DateTimeOffset.Now };
                Assert.True((await users.CreateAsync(user, Password)).Succeeded);
                await users.AddToRoleAsync(user, oldRoles[i]);
            }
            await scope.ServiceProvider.GetRequiredService<IRoleMigrationService>().MigrateUsersToPermissionGroupsAsync();
        }

        // A second scope reads through a new DbContext, so PermissionId comes from the database
        // and not from entities tracked by the first scope.
        using (var scope = _host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            var groups = (await scope.ServiceProvider.GetRequiredService<IPermissionService>().GetAllPermissionsAsync()).ToDictionary(p => p.Id, p => p.Name);
            var held = new List<string?>();
            for (var i = 0; i < oldRoles.Length; i++)
                held.Add((await users.FindByNameAsync($"old{i}"))!.PermissionId is int id ? groups[id] : null);
            // Each user must sit in the group named after his old role with " Permission" added.
            Assert.Equal(["Co-Founder Permission", "Coordinator Permission"], held);
        }
    }

    [Fact]
    public async Task A_locked_user_is_unlocked_and_the_API_notes_are_listed()
    {
        await FounderBootstrap.CreateFounderAsync(_host.Services, "boss3", "boss3@example.com", "0900000013", Password);
        var (client, _) = await LogInAsync("boss3");
        int id;
        using (var scope = _host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            var staff = new User { UserName = "staff1", Email = "staff1@example.com", PhoneNumber = "0900000014", CreatedTime = DateTimeOffset.Now };
            await users.CreateAsync(staff, Password);
            // Identity fills staff.Id when the user is saved, so it is read only after
            // CreateAsync.
            id = staff.Id;
        }
        // Lock must answer Result 1 before UnLock is tried, so the unlock really starts from a
        // locked user.
        Assert.Equal(1, (int?)JObject.Parse(await (await client.PutAsJsonAsync("/api/User/Lock", new { Id = id })).Content.ReadAsStringAsync())["Result"]);
        var unlocked = JObject.Parse(await (await client.PutAsJsonAsync("/api/User/UnLock", new { Id = id })).Content.ReadAsStringAsync());
        Assert.Equal(1, (int?)unlocked["Result"]);
        using (var scope = _host.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            // The lockout state is read back through UserManager, not through the API's own reply.
            Assert.False(await users.IsLockedOutAsync((await users.FindByIdAsync(id.ToString()))!));
        }

        var docs = JArray.Parse(await client.GetStringAsync("/api/Doc/GetApiDocs"));
        // Assert.Single both demands exactly one entry named "Doc" and returns it for the next
        // request.
        var note = Assert.Single(docs, d => (string?)d["Name"] == "Doc");
        // The RelativePath from the listing is passed back as given, and the note's content must
        // mention its own GetApiDocs endpoint.
        var detail = JObject.Parse(await client.GetStringAsync($"/api/Doc/GetDocDetail?path={note["RelativePath"]}"));
        Assert.Contains("GetApiDocs", (string?)detail["content"]);
    }
}

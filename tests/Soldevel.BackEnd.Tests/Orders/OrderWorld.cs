/*
 * Builds, entirely through the HTTP API, everything one order needs, and keeps the ids for the
 * tests that use it. CreateAsync runs in a fixed order, because each call needs ids from the calls
 * before it: agency, then wards, then distance and route, then customer and price list, then
 * staff. Every request goes through Post, Put, Get or PostForm, which fail the test on any
 * non-success status. CreateOrderAsync then places orders for this world's customer and finds them
 * again by their note.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Lada.Framework.Data.Domains.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.Orders;

/// <summary>
/// What an order needs, made through the endpoints by a signed-in Founder: an active agency he
/// works in, two of its wards, a route for their distance (a band of the world's own), a customer
/// with its own price list (30,000 up to 100 kg) and a driver of the agency.
/// </summary>
public sealed class OrderWorld
{
    /// <summary>
    /// The one price in the customer's list. Tests can compare shipping fees against it.
    /// </summary>
    public const decimal Fee = 30_000m;
    /// <summary>Member names as written: the searches read their filters by name.</summary>
    private static readonly JsonSerializerOptions AsWritten = new();
    public const string Password = "World-Test-9x";
    public required HttpClient Client { get; init; }
    public required string Tag { get; init; }
    public int AgencyId { get; private set; }
    public int WardA { get; private set; }
    public int WardB { get; private set; }
    public int CustomerId { get; private set; }
    public int DriverId { get; private set; }
    public int BossId { get; private set; }
    /// <summary>
    /// Derived from Tag, so every world's driver has a distinct user name that the staff search can
    /// find.
    /// </summary>
    public string DriverName => "drv" + Tag;

    public static async Task<OrderWorld> CreateAsync(ProgramHost host, string tag)
    {
        var boss = "boss" + tag;
        // Phone numbers are a prefix plus the tag left-padded with zeros to seven digits: tag "12"
        // gives "0900000012".
        var world = new OrderWorld { Client = (await HostedFounder.LogInAsync(host, boss, "090" + tag.PadLeft(7, '0'))).Client, Tag = tag };
        world.AgencyId = (int)(await world.Post("/api/Agency/CreateOrUpdate", new { Code = "A" + tag, Name = "Bưu cục " + tag, Status = 1 }))["Id"]!;
        // The agency is created first, then its status is changed in a separate call.
        await world.Put("/api/Agency/UpdateStatus", new { Id = world.AgencyId, NewStatus = 3 });
        world.WardA = (int)(await world.Post("/api/Location/CreateOrUpdate", new { Name = "Phường A" + tag, AgencyId = world.AgencyId, Level = 3, LevelType = 3, Type = 3 }))["Id"]!;
        world.WardB = (int)(await world.Post("/api/Location/CreateOrUpdate", new { Name = "Phường B" + tag, AgencyId = world.AgencyId, Level = 3, LevelType = 3, Type = 3 }))["Id"]!;
        // Each world has a distance band of its own, so its wards' distance picks its route.
        var band = int.Parse(tag) * 10;
        await world.Post("/api/EndPoints/CreateOrUpdate", new { StartId = world.WardA, EndId = world.WardB, Distance = band + 5 });
        var routeId = (int)(await world.Post("/api/Route/CreateOrUpdate", new { Name = "Tuyến " + tag, DistanceMin = band, DistanceMax = band + 9 }))["Id"]!;
        // The customer must exist before the price list, which is keyed by CustomerId.
        world.CustomerId = (int)(await world.Post("/api/Customer/CreateOrUpdate", new { FullName = "Khách " + tag, PhoneNumber = "091" + tag.PadLeft(7, '0'), UseCustomPriceList = true }))["Id"]!;
        // A single row, 0 to 100,000 in weight, on the route just made. Orders between this
        // world's wards therefore cost Fee.
        await world.Put("/api/Price/UpdatePriceList", new
        {
            CustomerId = world.CustomerId, PriceType = 1,
            PriceList = new[] { new { RouteId = routeId, MinWeight = 0, MaxWeight = 100_000, Value = Fee, PriceType = 1 } }
        });
        // The boss's id is read from the identity store, because the login call does not return
        // it.
        using (var scope = host.Services.CreateScope())
            world.BossId = (await scope.ServiceProvider.GetRequiredService<UserManager<User>>().FindByNameAsync(boss))!.Id;
        // UpdateStaff rewrites the boss's staff record with the same name and phone number, and
        // adds the agency.
        await world.Put("/api/User/UpdateStaff", new { Id = world.BossId, UserName = boss, FullName = "Boss " + tag, PhoneNumber = "090" + tag.PadLeft(7, '0'), Email = boss + "@example.com", AgencyId = world.AgencyId });
        await world.Post("/api/User/RegisterStaff", new { UserName = world.DriverName, Password, FullName = "Tài xế " + tag, PhoneNumber = "092" + tag.PadLeft(7, '0'), AgencyId = world.AgencyId }); // no email: it is optional
        // The search returns a page, and the first item is taken. This relies on the driver name
        // matching only this driver.
        world.DriverId = (int)(await world.Post("/api/User/SearchStaff", Page(new { Keyword = world.DriverName })))["Items"]![0]!["Id"]!;
        return world;
    }

    /// <summary>A 2 kg parcel from ward A to ward B, paid by the sender (or as given), with the COD given; its id.</summary>
    public async Task<int> CreateOrderAsync(string note, decimal cod = 0, int payFeeType = 9)
    {
        // Both addresses share every field except the ward, so the ward pair alone decides the
        // distance and the route.
        object Address(int ward) => new { Name = "Người " + ward, PhoneNumber1 = "0911222333", PhoneNumber2 = "", Address1 = "1 Phố", Address2 = "", Note = "", CityId = 1, DistrictId = 1, WardId = ward };
        var created = await Post("/api/Order/CreateOrder", new
        {
            CustomerId, Note = note, GoodsAttributes = Array.Empty<object>(),
            SourceAddress = Address(WardA), DestAddress = Address(WardB),
            Packages = new[] { new { Name = "Hộp", Weight = 2, Quantity = 1, GoodsAttributes = Array.Empty<object>() } },
            OrderFin = new { PayFeeType = payFeeType, CollectAmount = cod },
        });
        // Checks the result code in the body as well, since a call can succeed over HTTP and still
        // fail in its result.
        Assert.True((int)created["Result"]! == 1, created.ToString());
        // The create response is not used for the id. The order is found by its note among the
        // customer's first 50 orders, so notes must be unique within a world.
        var found = await Post("/api/Order/Search", Page(new { CustomerId }));
        return (int)found["Items"]!.Single(i => (string?)i["Note"] == note)["Id"]!;
    }

    /// <summary>
    /// Every search asks for the first 50 rows with no sort.
    /// </summary>
    public static object Page(object predicate) => new { Pagination = new { Start = 0, Number = 50 }, Sort = new { }, Search = new { PredicateObject = predicate } };

    public async Task<JToken> Get(string url) => await ReadAsync(await Client.GetAsync(url), url);
    public async Task<JToken> Post(string url, object body) => await ReadAsync(await Client.PostAsJsonAsync(url, body, AsWritten), url);
    public async Task<JToken> Put(string url, object body) => await ReadAsync(await Client.PutAsJsonAsync(url, body, AsWritten), url);
    public async Task<JToken> PostForm(string url, Dictionary<string, string> fields) => await ReadAsync(await Client.PostAsync(url, new FormUrlEncodedContent(fields)), url);

    private static async Task<JToken> ReadAsync(HttpResponseMessage response, string url)
    {
        var text = await response.Content.ReadAsStringAsync();
        // The status code and at most the first 600 characters of the body go into the failure
        // message.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {text[..Math.Min(600, text.Length)]}");
        // An empty body becomes a JSON null, not a parse error.
        return string.IsNullOrEmpty(text) ? JValue.CreateNull() : JToken.Parse(text);
    }
}

/*
 * Drives real order, dispatch and attendance operations against the hosted program and its
 * database, then checks the rows they leave. DriverAsync makes a logged-in Founder who works in a
 * fresh agency. OrderAsync seeds an order directly through the DbContext, with that user as sale,
 * PIC and customer manager. Each test then calls endpoints, or one stored procedure through
 * Dapper, and reads OrderOps back through OpsAsync. Every helper opens its own service scope, so a
 * read always comes from a fresh context.
 */
using System.Data;
using System.Net.Http.Json;
using Dapper;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.Orders;

/// <summary>
/// The order status, warehouse, dispatch and attendance jobs that run through the PostgreSQL
/// routines of src/Database/PostgreSql, on the real program and a Founder who is also the driver.
/// </summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class OrderProcedureTests(ProgramHost host) : IClassFixture<ProgramHost>
{

    /// <summary>A Founder in an agency of their own, logged in; returns the client, user id and agency.</summary>
    private async Task<(HttpClient Client, int UserId, Agency Agency)> DriverAsync(string name)
    {
        // The login creates the user; only its id is needed from the database, so the returned
        // second value is dropped.
        var (client, _) = await HostedFounder.LogInAsync(host, name);
        using var scope = host.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        // Agency codes are unique per driver name: "driver1" gives "BC-driver1", so the four tests
        // each get their own agency.
        var agency = new Agency { Code = "BC-" + name, Name = "Bưu cục " + name };
        context.Agencies.Add(agency);
        await context.SaveChangesAsync();
        // The first save must come first: agency.Id exists only after it, and the user row needs
        // that id.
        var user = await context.Users.SingleAsync(u => u.UserName == name);
        user.AgencyId = agency.Id;
        await context.SaveChangesAsync();
        return (client, user.Id, agency);
    }

    /// <summary>
    /// Seeds a customer and an order in the given status pair. The same agency is both the current
    /// agency and the expected pickup agency, and the pickup address uses wardId. The default ward
    /// 0 suits tests that never look up the order by ward.
    /// </summary>
    private async Task<int> OrderAsync(int picId, int agencyId, OrderStatus status, OrderPhysicalStatus physical, int wardId = 0)
    {
        using var scope = host.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        // The customer is saved on its own first, because the order needs customer.Id.
        var customer = new Customer { FullName = "Khách thử", ManagerId = picId };
        context.Customers.Add(customer);
        await context.SaveChangesAsync();
        // The code is "T" plus the first 10 hex digits of a new Guid, for example "T3f2a9c0b1d",
        // so repeated runs do not collide on order codes.
        var order = new Order
        {
            Code = "T" + Guid.NewGuid().ToString("N")[..10], CustomerId = customer.Id, SaleId = picId,
            OrderOps = new OrderOps { Status = status, PhysicalStatus = physical, PicId = picId, AgencyId = agencyId, ExpectAgencyPickupId = agencyId },
            OrderFin = new OrderFin(),
            Addresses = { new OrderAddress { AddressType = AddressType.Pickup, Name = "Người gửi", Address1 = "1 Phố", WardId = wardId } },
        };
        context.Orders.Add(order);
        await context.SaveChangesAsync();
        return order.Id;
    }

    private async Task<OrderOps> OpsAsync(int orderId)
    {
        using var scope = host.Services.CreateScope();
        // AsNoTracking in a fresh scope reads what the database now holds after the endpoint or
        // procedure ran, not an entity cached by another context.
        return await scope.ServiceProvider.GetRequiredService<LadaDbContext>().OrderOps.AsNoTracking().SingleAsync(o => o.Id == orderId);
    }

    private static async Task<JObject> PostFormAsync(HttpClient client, string route, int orderId)
    {
        // Sends a multipart form with the single field "Id". Any other field the endpoint reads is
        // left empty.
        var response = await client.PostAsync(route, new MultipartFormDataContent { { new StringContent(orderId.ToString()), "Id" } });
        var body = await response.Content.ReadAsStringAsync();
        // The response body is the assertion message, so a failing call shows the server's answer.
        Assert.True(response.IsSuccessStatusCode, body);
        return JObject.Parse(body);
    }

    [Fact]
    public async Task An_order_goes_through_pickup_and_delivery_from_the_driver_endpoints()
    {
        var (client, userId, agency) = await DriverAsync("driver1");
        var orderId = await OrderAsync(userId, agency.Id, OrderStatus.Processing, OrderPhysicalStatus.PickingUp);

        // Pickup needs the order in Processing with PickingUp. It moves the order to Shipping and
        // SuccessPickup and records the caller as PickedupById.
        var pickup = await PostFormAsync(client, "/api/DriverOrderOps/Pickup", orderId);
        Assert.Equal((int)Result.Success, (int)pickup["Result"]!);
        var ops = await OpsAsync(orderId);
        Assert.Equal((OrderStatus.Shipping, OrderPhysicalStatus.SuccessPickup, userId), (ops.Status, ops.PhysicalStatus, ops.PickedupById));

        // The picked-up order is the driver's to hand in at the warehouse.
        var drivers = JArray.Parse(await client.GetStringAsync("/api/Warehouse/SearchDrivers?keyword=driver1"));
        // The keyword matches only this driver, so Single holds. The count of 1 is the order that
        // was just picked up.
        Assert.Equal(1, (int)drivers.Single()["OrderCount"]!);

        // Dispatch hands the order out for delivery (its own job); the driver then delivers it.
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            // ExecuteUpdateAsync writes PhysicalStatus straight to the row, without loading the
            // order. It sets only the state Delivery expects and leaves Status as Shipping.
            await context.OrderOps.Where(o => o.Id == orderId).ExecuteUpdateAsync(s => s.SetProperty(o => o.PhysicalStatus, OrderPhysicalStatus.Delivering));
        }
        // Delivery moves the order to Delivered and SuccessDeliver, with the caller as
        // DeliveredById.
        var delivery = await PostFormAsync(client, "/api/DriverOrderOps/Delivery", orderId);
        Assert.Equal((int)Result.Success, (int)delivery["Result"]!);
        ops = await OpsAsync(orderId);
        Assert.Equal((OrderStatus.Delivered, OrderPhysicalStatus.SuccessDeliver, userId), (ops.Status, ops.PhysicalStatus, ops.DeliveredById));

        using (var scope = host.Services.CreateScope())
        {
            // The track rows are sorted by CreatedTime, so the pickup track must come before the
            // delivery track.
            var tracks = await scope.ServiceProvider.GetRequiredService<LadaDbContext>().OrderTracks.AsNoTracking()
                .Where(t => t.OrderId == orderId).OrderBy(t => t.CreatedTime).ToListAsync();
            // Each step's response returns the id of the OrderTrack it wrote, so this checks that
            // exactly those two tracks exist, in that order.
            Assert.Equal(new[] { (Guid)pickup["Id"]!, (Guid)delivery["Id"]! }, tracks.Select(t => t.Id));
            // Both tracks carry the driver as PIC and the driver's agency.
            Assert.All(tracks, t => Assert.Equal((userId, agency.Id), (t.PicId, t.AgencyId)));
        }
    }

    [Fact]
    public async Task The_procedure_refuses_a_step_on_an_order_in_the_wrong_state()
    {
        // Only the user and agency matter here; the HTTP client is unused because the procedure is
        // called directly.
        var (_, userId, agency) = await DriverAsync("driver2");
        // The order is already picked up, so recording a failed pickup is a step from the wrong
        // state.
        var orderId = await OrderAsync(userId, agency.Id, OrderStatus.Shipping, OrderPhysicalStatus.SuccessPickup);

        using var scope = host.Services.CreateScope();
        var connection = scope.ServiceProvider.GetRequiredService<IDbConnection>();
        // Dapper turns the anonymous object's members into input parameters with the same names.
        var parameters = new DynamicParameters(new { OrderId = orderId, PicId = userId, PicUserName = "driver2", AgencyId = agency.Id, Reason = "vắng nhà" });
        // The procedure reports through output parameters. They are read with parameters.Get only
        // after ExecuteAsync has returned.
        parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
        // A string output parameter needs a size; 500 characters is the room given for the
        // message.
        parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);
        parameters.Add("@OrderTrackId", dbType: DbType.Guid, direction: ParameterDirection.Output);
        // CommandType.StoredProcedure has Dapper call the routine by name with the parameters
        // above.
        await connection.ExecuteAsync("SP_UpdateOrderPickupFail", parameters, commandType: CommandType.StoredProcedure);

        // The refusal comes back as Result.Fail in the output value, not as an exception.
        Assert.Equal(Result.Fail, (Result)parameters.Get<int>("@Result"));
        var ops = await OpsAsync(orderId);
        Assert.Equal((OrderStatus.Shipping, OrderPhysicalStatus.SuccessPickup), (ops.Status, ops.PhysicalStatus));
        // No track is written for a refused step, and the status pair above is unchanged.
        Assert.False(await scope.ServiceProvider.GetRequiredService<LadaDbContext>().OrderTracks.AnyAsync(t => t.OrderId == orderId));
    }

    /// <summary>The dispatch list names each order's agencies through given SQL (IN @Ids) that reads the agency view.</summary>
    [Fact]
    public async Task The_dispatch_pickup_list_and_locations_show_the_agency_s_waiting_orders()
    {
        var (client, userId, agency) = await DriverAsync("driver3");
        int wardId;
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            // A level-3 location tied to the agency. The order's pickup address points at it, so
            // the order shows up under this ward.
            var ward = new Location { Name = "Phường Thử", Level = 3, AgencyId = agency.Id };
            context.Locations.Add(ward);
            await context.SaveChangesAsync();
            wardId = ward.Id;
        }
        // Waiting with Pending is the state the pickup list looks for.
        var orderId = await OrderAsync(userId, agency.Id, OrderStatus.Waiting, OrderPhysicalStatus.Pending, wardId);

        // Other tests may add locations to the shared database, so the row is picked by LocationId
        // instead of expecting a single row.
        var locations = JArray.Parse(await client.GetStringAsync("/api/Deploy/GetPickupLocations"));
        Assert.Equal(1, (int)locations.Single(l => (int)l["LocationId"]! == wardId)["OrderCount"]!);

        // Start 0 with Number 10 asks for the first page. The predicate filters on the ward made
        // above.
        var response = await client.PostAsJsonAsync("/api/Deploy/GetPickupOrders",
            new { Pagination = new { Start = 0, Number = 10 }, Sort = new { }, Search = new { PredicateObject = new { LocationId = wardId } } },
            new System.Text.Json.JsonSerializerOptions()); // the search reads its keys as named (LocationId)
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        // The filter leaves exactly one order, so Single also checks that no other order matched.
        var item = JObject.Parse(body)["Items"]!.Single();
        Assert.Equal(orderId, (int)item["Id"]!);
        // The agency name comes from the expected pickup agency id set in OrderAsync.
        Assert.Equal(agency.Name, (string?)item["OrderOps"]!["ExpectAgencyPickupName"]);
    }

    [Fact]
    public async Task The_attendance_month_summary_counts_punched_days()
    {
        var (client, userId, _) = await DriverAsync("driver4");
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            // Check-in times are UTC, and the day is in the month and year the summary is asked
            // for below.
            var day = new DateTimeOffset(2025, 3, 3, 7, 0, 0, TimeSpan.Zero);
            // First day: one 14-hour shift. Next day: a 4-hour shift, then a punch with no
            // check-out six hours after that day's check-in.
            context.Attendances.AddRange(
                new Attendance { UserId = userId, CheckInTime = day, CheckOutTime = day.AddHours(14) },
                new Attendance { UserId = userId, CheckInTime = day.AddDays(1), CheckOutTime = day.AddDays(1).AddHours(4) },
                new Attendance { UserId = userId, CheckInTime = day.AddDays(1).AddHours(6) });
            await context.SaveChangesAsync();
        }

        var summary = JArray.Parse(await client.GetStringAsync("/api/Attendance/GetMonthlySummary?month=3&year=2025"))
            .Single(s => (int)s["UserId"]! == userId);
        // Three punches fall on only two distinct days, and the summary counts days, not punches.
        Assert.Equal(2, (int)summary["TotalDays"]!);
        // 14 + 4 = 18 hours; the punch with no check-out adds nothing to the total.
        Assert.Equal(18m, (decimal)summary["TotalHours"]!);
        Assert.Equal(1m, (decimal)summary["TotalOvertimeKips"]!);
    }
}

/*
 * Drives the hosted program over HTTP to check that orders, dispatch, trucks, premises and KPI
 * records made through one endpoint show up in the others. Every test builds its own OrderWorld
 * with a distinct suffix, and that suffix appears in the names and codes the assertions look for.
 * Each world posts as a signed-in client and reads JSON back as JToken. All tests share one
 * ProgramHost through the collection, so each one finds its own rows by id, code or name and never
 * counts a whole list. TruckAsync and OpsOfAsync are small read-back helpers used by several
 * tests.
 */
using System.Net;
using System.Net.Http.Json;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OutsideServices;
using Soldevel.BackEnd.Tests.Orders;
using Soldevel.BackEnd.Tests.OutsideServices;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.Ops;

/// <summary>
/// Operations, trucks and KPI through the real program, on orders, trucks and staff made through
/// the endpoints.
/// </summary>
[Collection(ProgramCollection.Name)]
public class OpsPartTests(ProgramHost host) : IClassFixture<ProgramHost>, IClassFixture<OutsideServicesStandIn>
{
    /// <summary>
    /// A paged filter with LocationId 0. Both pickup-list queries of the first test use it, and the
    /// order is expected on each list under this filter.
    /// </summary>
    private static readonly object AllLocations = OrderWorld.Page(new { LocationId = 0 });

    /// <summary>
    /// Searches the world's customer orders and returns the OrderOps block of the one whose Id
    /// matches. Single throws when no order or more than one order matches, which fails the calling
    /// test.
    /// </summary>
    private static async Task<JToken> OpsOfAsync(OrderWorld world, int orderId)
        => (await world.Post("/api/Order/Search", OrderWorld.Page(new { world.CustomerId })))["Items"]!.Single(i => (int)i["Id"]! == orderId)["OrderOps"]!;

    /// <summary>
    /// A new order is on both pickup lists, is assigned to a courier, who has it among his orders in
    /// hand and picks it up; it is then handed out for delivery and delivered.
    /// </summary>
    [Fact]
    public async Task A_new_order_is_led_from_the_pickup_list_to_its_courier()
    {
        // The "2001" suffix keeps this world's agency, staff and customer apart from those of the
        // other tests on the shared host.
        var world = await OrderWorld.CreateAsync(host, "2001");
        var orderId = await world.CreateOrderAsync("dispatch");
        // The order must appear on the dedicated pickup list and also on the generic deploy list
        // filtered to the PickUp type.
        Assert.Contains((await world.Post("/api/Deploy/GetPickupOrders", AllLocations))["Items"]!, o => (int)o["Id"]! == orderId);
        Assert.Contains((await world.Post($"/api/Deploy/GetOrders?deployType={(int)DeployType.PickUp}", AllLocations))["Items"]!, o => (int)o["Id"]! == orderId);

        // The boss account is the courier throughout, so the same signed-in client can both assign
        // the order and act on it.
        var assigned = await world.Post("/api/Deploy/AssignPickup", new { OrderIds = new[] { orderId }, UserId = world.BossId });
        // A Result of 1 means the call succeeded. The whole response goes into the failure message
        // so a refusal shows its reason.
        Assert.True((int)assigned["Result"]! == 1, assigned.ToString());
        var ops = await OpsOfAsync(world, orderId);
        // Assignment alone moves the physical status to WaitPickUp and records the courier as
        // PicId.
        Assert.Equal((int)OrderPhysicalStatus.WaitPickUp, (int)ops["PhysicalStatus"]!);
        Assert.Equal(world.BossId, (int)ops["PicId"]!);
        // After assignment the order must be reachable from the courier's active list, the
        // operation search and the driver app's single-order read.
        Assert.Contains((await world.Post("/api/DriverOrder/SearchActiveOrders", OrderWorld.Page(new { })))["Items"]!, o => (int)o["Id"]! == orderId);
        Assert.Contains((await world.Post("/api/Operation/Search", OrderWorld.Page(new { })))["Items"]!, o => (int)o["Id"]! == orderId);
        Assert.Equal(orderId, (int)(await world.Get($"/api/DriverApp/GetOrder/{orderId}"))["Id"]!);

        // Driver actions are posted as form fields rather than JSON.
        var pickup = await world.PostForm("/api/DriverOrderOps/Pickup", new() { ["Id"] = orderId.ToString() });
        Assert.True((int)pickup["Result"]! == 1, pickup.ToString());
        ops = await OpsOfAsync(world, orderId);
        // A successful pickup moves both statuses together: Shipping overall and SuccessPickup
        // physically. They are compared as one tuple.
        Assert.Equal(((int)OrderStatus.Shipping, (int)OrderPhysicalStatus.SuccessPickup), ((int)ops["Status"]!, (int)ops["PhysicalStatus"]!));

        // Picked up, it is handed out for delivery, then delivered.
        var handedOut = await world.Post($"/api/Deploy/Assign?deployType={(int)DeployType.Delivery}", new { OrderIds = new[] { orderId }, UserId = world.BossId });
        // The generic Assign with the Delivery type is the hand-out step, and it needs the order
        // to be picked up first.
        Assert.True((int)handedOut["Result"]! == 1, handedOut.ToString());
        Assert.Equal((int)OrderPhysicalStatus.Delivering, (int)(await OpsOfAsync(world, orderId))["PhysicalStatus"]!);
        // The world's customer has only this one order, so the first search item is this order and
        // its code is safe to take.
        var code = (string)(await world.Post("/api/Order/Search", OrderWorld.Page(new { world.CustomerId })))["Items"]![0]!["Code"]!;
        // The hand-out must leave a tracking entry whose name contains the given text. The lookup
        // is by the public code, not by the id.
        Assert.Contains((await world.Get($"/api/Order/Tracking?code={code}"))["Tracks"]!, t => ((string?)t["Name"])!.Contains("gán giao hàng cho"));
        var delivered = await world.PostForm("/api/DriverOrderOps/Delivery", new() { ["Id"] = orderId.ToString() });
        Assert.True((int)delivered["Result"]! == 1, delivered.ToString());
        ops = await OpsOfAsync(world, orderId);
        // Delivery closes the order as Delivered and SuccessDeliver.
        Assert.Equal(((int)OrderStatus.Delivered, (int)OrderPhysicalStatus.SuccessDeliver), ((int)ops["Status"]!, (int)ops["PhysicalStatus"]!));
        var dashboard = await world.Get("/api/DriverDashboard/GetDashboard");
        // The courier's dashboard counts this one order both as picked up and as delivered: (1,
        // 1).
        Assert.Equal((1, 1), ((int)dashboard["PickedupOrders"]!, (int)dashboard["DeliveredOrders"]!));
    }

    /// <summary>The dispatch screen geocodes an order's addresses through the maps service, keeping the points on them.</summary>
    [Fact]
    public async Task Dispatch_geocodes_the_addresses_of_an_order()
    {
        var world = await OrderWorld.CreateAsync(host, "2052");
        var orderId = await world.CreateOrderAsync("geocode");
        // The public code is needed because Tracking is looked up by code and returns the order's
        // address ids.
        var code = (string)(await world.Post("/api/Order/Search", OrderWorld.Page(new { world.CustomerId })))["Items"]!.Single(o => (int)o["Id"]! == orderId)["Code"]!;
        var addressIds = (await world.Get($"/api/Order/Tracking?code={code}"))["Addresses"]!.Select(a => (int)a["Id"]!).ToArray();

        // The body is the bare array of address ids. The response lists one coordinate pair per
        // geocoded address.
        var coords = await world.Post("/api/Deploy/GeocodeOrderAddresses", addressIds);
        // GoogleMaps.Point gives the expected coordinates for the source address this world made.
        var point = GoogleMaps.Point("1 Phố, Phường B2052");
        // The Lat/Long pair is rebuilt as a tuple so it can be compared with the expected point in
        // one check.
        Assert.Contains(coords, c => ((double)c["Lat"]!, (double)c["Long"]!) == point);
        // Reading the tracking again shows the latitude was written onto the address row, not only
        // returned.
        Assert.Contains((await world.Get($"/api/Order/Tracking?code={code}"))["Addresses"]!, a => (double?)a["Lat"] == point.Lat);
    }

    /// <summary>A dispatcher who may assign pickups only is refused a delivery through the generic assign action.</summary>
    [Fact]
    public async Task A_pickup_dispatcher_may_not_hand_out_a_delivery()
    {
        var world = await OrderWorld.CreateAsync(host, "2053");
        var orderId = await world.CreateOrderAsync("pickup only");
        // RoleManager and UserManager are scoped services, so they are resolved from a fresh
        // scope. The scope is disposed before the HTTP calls.
        using (var scope = host.Services.CreateScope())
        {
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();
            // The role is created only when it is not already in the store, so repeated runs do
            // not fail on a duplicate role.
            if (await roles.FindByNameAsync("Deploy.AssignPickup") == null)
                await roles.CreateAsync(new Role { Name = "Deploy.AssignPickup" });
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            var dispatcher = new User { UserName = "pick2053", Email = "pick2053@example.com", PhoneNumber = "0930002053", CreatedTime = DateTimeOffset.Now };
            // Users are created directly through Identity rather than through an endpoint, so this
            // user has exactly one role.
            Assert.True((await users.CreateAsync(dispatcher, OrderWorld.Password)).Succeeded);
            await users.AddToRoleAsync(dispatcher, "Deploy.AssignPickup");
        }
        // The dispatcher gets a client of its own. The world's client belongs to the boss and
        // would not show the refusal.
        var client = await HostedFounder.SignInAsync(host, "pick2053", OrderWorld.Password);
        var body = new { OrderIds = new[] { orderId }, UserId = world.BossId };

        // The same body and the same action differ only in deployType. PickUp is allowed by the
        // role, while Delivery yields 403 Forbidden.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/api/Deploy/Assign?deployType={(int)DeployType.PickUp}", body)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync($"/api/Deploy/Assign?deployType={(int)DeployType.Delivery}", body)).StatusCode);
    }

    /// <summary>The courier finds an order in hand by its code.</summary>
    [Fact]
    public async Task An_order_in_hand_is_found_by_its_code()
    {
        var world = await OrderWorld.CreateAsync(host, "2054");
        var orderId = await world.CreateOrderAsync("by code");
        // Only an assigned order is in hand, so the code search below runs after assignment.
        await world.Post("/api/Deploy/AssignPickup", new { OrderIds = new[] { orderId }, UserId = world.BossId });
        var code = (string)(await world.Post("/api/Order/Search", OrderWorld.Page(new { world.CustomerId })))["Items"]!.Single(o => (int)o["Id"]! == orderId)["Code"]!;

        // Single asserts the keyword matches exactly one order, not just that the order is among
        // the results.
        var found = await world.Post("/api/Operation/Search", OrderWorld.Page(new { Keyword = code }));
        Assert.Equal(orderId, (int)found["Items"]!.Single()["Id"]!);
    }

    [Fact]
    public async Task Route_search_lists_a_route_with_its_dates()
    {
        var world = await OrderWorld.CreateAsync(host, "2002");
        // The world made a route whose name carries its suffix, and the keyword search must return
        // exactly that route.
        var route = (await world.Post("/api/Route/Search", OrderWorld.Page(new { Keyword = "Tuyến 2002" })))["Items"]!.Single();
        Assert.Equal(20_029, (int)route["DistanceMax"]!);
        // The stored offset is converted to local time before taking the date, so it compares with
        // DateTime.Today on the same clock.
        Assert.Equal(DateTime.Today, ((DateTimeOffset)route["CreatedTime"]!).LocalDateTime.Date);
    }

    /// <summary>A garage, a component type and a truck's component are created and listed.</summary>
    [Fact]
    public async Task Garage_component_type_and_component_are_created()
    {
        var world = await OrderWorld.CreateAsync(host, "2003");
        // TruckAsync creates the truck and returns its id, which the component below is attached
        // to.
        var truckId = await TruckAsync(world, "29C-20031");
        // Garages are created with a JSON body and a bare Result of 1 is asserted. The name
        // carries the suffix so the search can find it among other tests' garages.
        Assert.Equal(1, (int)(await world.Post("/api/TruckMaintenance/GarageCreateOrUpdate", new { Name = "Gara 2003", IsActive = true }))["Result"]!);
        Assert.Contains((await world.Post("/api/TruckMaintenance/GarageSearch", OrderWorld.Page(new { })))["Items"]!, g => (string?)g["Name"] == "Gara 2003");
        // The new truck must also appear among the trucks of the signed-in user's agency.
        Assert.Contains((await world.Get("/api/DriverTruck/GetTrucksByAgency"))["Items"]!, t => (int)t["Id"]! == truckId);

        // QuantityPerTruck and ReferenceCost are sent as strings while the other numbers are
        // numeric, so the endpoint must accept both forms.
        Assert.Equal(1, (int)(await world.Post("/api/TruckMaintenance/ComponentTypeCreateOrUpdate", new { Code = "LOP2003", Name = "Lốp 2003", GroupType = 2, DefaultLifespanKm = 40_000, IsActive = true, QuantityPerTruck = "6", ReferenceCost = "0", Note = "" }))["Result"]!);
        // The create call returns no id, so the type's id is found again by its unique code.
        var typeId = (int)(await world.Post("/api/TruckMaintenance/ComponentTypeSearch", OrderWorld.Page(new { })))["Items"]!.Single(t => (string?)t["Code"] == "LOP2003")["Id"]!;

        // The component links the truck and the type found above. The search checks that a
        // component of that type is listed.
        var component = await world.Post("/api/TruckMaintenance/ComponentCreateOrUpdate", new { TruckId = truckId, ComponentTypeId = typeId, Position = 0, IsActive = true, InstalledOdo = 1000, Note = "" });
        Assert.True((int)component["Result"]! == 1, component.ToString());
        Assert.Contains((await world.Post("/api/TruckMaintenance/ComponentSearch", OrderWorld.Page(new { })))["Items"]!, c => (int)c["ComponentTypeId"]! == typeId);
    }

    /// <summary>Spec attributes, maintenance attributes and maintenances made are found by their searches.</summary>
    [Fact]
    public async Task Truck_searches_list_what_was_made()
    {
        var world = await OrderWorld.CreateAsync(host, "2004");
        var truckId = await TruckAsync(world, "29C-20041");
        // The two attribute creations are not asserted directly; the searches that follow prove
        // they were stored.
        await world.Post("/api/Truck/TruckSpecAttrCreateOrUpdate", new { Name = "Tải trọng 2004" });
        Assert.Contains((await world.Post("/api/Truck/TruckSpecAttrSearch", OrderWorld.Page(new { })))["Items"]!, a => (string?)a["Name"] == "Tải trọng 2004");
        await world.Post("/api/Truck/TruckMaintAttrCreateOrUpdate", new { Name = "Thay dầu 2004" });
        Assert.Contains((await world.Post("/api/Truck/TruckMaintAttrSearch", OrderWorld.Page(new { })))["Items"]!, a => (string?)a["Name"] == "Thay dầu 2004");

        // A maintenance record ties the agency, the truck and the driver together. Empty strings
        // are sent for the optional text fields.
        var maint = await world.Post("/api/Truck/TruckMaintCreateOrUpdate", new
        {
            world.AgencyId, TruckId = truckId, UserId = world.DriverId, Title = "Bảo dưỡng 2004", Description = "", GarageName = "", GarageAddress = "", GaragePhone = "", InvoiceUrl = "",
            Cost = 1_500_000m, StartTime = DateTimeOffset.Now, EndTime = DateTimeOffset.Now, NextTime = DateTimeOffset.Now.AddMonths(3),
        });
        Assert.True((int)maint["Result"]! == 1, maint.ToString());
        var found = (await world.Post("/api/Truck/TruckMaintSearch", OrderWorld.Page(new { })))["Items"]!.Single(m => (string?)m["Title"] == "Bảo dưỡng 2004");
        // The cost must read back as the exact decimal that was sent.
        Assert.Equal(1_500_000m, (decimal)found["Cost"]!);
        // Both lists name the truck, the agency and the user.
        var byIds = (await world.Post("/api/Truck/TruckMaintByIds", new { Ids = new[] { (int)found["Id"]! } }))["Items"]!.Single();
        // The search result and the by-ids read are checked the same way: plate, agency name, user
        // name and full name must all be filled from the linked records.
        foreach (var listed in new[] { found, byIds })
            Assert.Equal(("29C-20041", "Bưu cục 2004", world.DriverName, "Tài xế 2004"), ((string?)listed["TruckLicensePlate"], (string?)listed["AgencyName"], (string?)listed["UserName"], (string?)listed["FullName"]));
    }

    /// <summary>Staff made by RegisterStaff are offered as KPI subjects.</summary>
    [Fact]
    public async Task Kpi_subjects_list_registered_staff()
    {
        var world = await OrderWorld.CreateAsync(host, "2005");
        // The keyword is the driver's user name, and the subject kind is Employee.
        var subjects = await world.Get($"/api/KpiAssignment/Subjects?subjectKind={(int)KpiSubjectKind.Employee}&keyword={world.DriverName}");
        // The driver's id must be among the offered subjects, showing that staff made by
        // RegisterStaff count as employees.
        Assert.Contains(subjects, s => (int)s["Id"]! == world.DriverId);
    }

    /// <summary>
    /// A manual metric assigned to a staff member for this month shows in the progress, the
    /// period's close window and the reviews; a bonus policy is kept with its tiers; a customer
    /// without orders is inactive.
    /// </summary>
    [Fact]
    public async Task A_kpi_metric_is_assigned_tracked_and_reviewed()
    {
        var world = await OrderWorld.CreateAsync(host, "2006");
        // Taken once, so every period field in this test refers to the same year and month.
        var now = DateTime.Now;
        Assert.Equal(1, (int)(await world.Post("/api/KpiMetric/CreateOrUpdate", new { Code = "M2006", Name = "Số đơn 2006", Unit = "đơn", ApplicableTo = KpiSubjectKind.Employee, SourceType = 1, Direction = 1, IsActive = true }))["Result"]!);
        // The metric's id is found again by its code, because the create call returns only a
        // Result.
        var metricId = (int)(await world.Post("/api/KpiMetric/Search", OrderWorld.Page(new { })))["Items"]!.Single(m => (string?)m["Code"] == "M2006")["Id"]!;

        // The target, weight and cap are echoed back: the search below checks the metric id and
        // the 120 target.
        var assigned = await world.Post("/api/KpiAssignment/CreateOrUpdate", new { MetricId = metricId, SubjectKind = KpiSubjectKind.Employee, SubjectId = world.DriverId, PeriodYear = now.Year, PeriodMonth = now.Month, TargetValue = 120m, Weight = 100m, CapPercent = 120m });
        Assert.True((int)assigned["Result"]! == 1, assigned.ToString());
        Assert.Contains((await world.Post("/api/KpiAssignment/Search", OrderWorld.Page(new { })))["Items"]!, a => (int)a["MetricId"]! == metricId && (decimal)a["TargetValue"]! == 120m);
        var progress = await world.Get($"/api/kpi/progress?periodYear={now.Year}&periodMonth={now.Month}&subjectKind={(int)KpiSubjectKind.Employee}&subjectId={world.DriverId}");
        // The progress response is only checked to contain the metric code somewhere in its JSON.
        Assert.Contains("M2006", progress.ToString());
        var window = await world.Get($"/api/kpi/period-close/window?periodYear={now.Year}&periodMonth={now.Month}");
        // The close window for the current period must return a JSON value, not null.
        Assert.NotEqual(JTokenType.Null, window.Type);

        // PeriodIndex is the quarter of the current month: month 5 gives (5 + 2) / 3 = 2, and
        // month 12 gives 14 / 3 = 4.
        var review = await world.Post("/api/KpiPeriodicReview/CreateOrUpdate", new { SubjectKind = KpiSubjectKind.Employee, SubjectId = world.DriverId, PeriodType = 1, PeriodYear = now.Year, PeriodIndex = (now.Month + 2) / 3, Rating = 4, ReviewNote = "Tốt" });
        Assert.True((int)review["Result"]! == 1, review.ToString());
        Assert.Contains((await world.Post("/api/KpiPeriodicReview/Search", OrderWorld.Page(new { })))["Items"]!, r => (int)r["SubjectId"]! == world.DriverId);

        // A policy with a single tier. The search checks it by name.
        var policy = await world.Post("/api/KpiBonus/CreateOrUpdatePolicy", new { Name = "Thưởng 2006", Mode = 1, IsActive = true, Tiers = new[] { new { MinScore = 80m, BonusAmount = 500_000m } } });
        Assert.True((int)policy["Result"]! == 1, policy.ToString());
        Assert.Contains((await world.Post("/api/KpiBonus/SearchPolicy", OrderWorld.Page(new { })))["Items"]!, p => (string?)p["Name"] == "Thưởng 2006");
        // The customer, who has no delivered order, is among the boss's inactive customers.
        Assert.Contains(await world.Get($"/api/kpi/customer-activity/inactive?saleId={world.BossId}"), c => (int)c["CustomerId"]! == world.CustomerId);
    }

    /// <summary>A premise is stamped with the signed-in user who made it, and its status change is kept.</summary>
    [Fact]
    public async Task A_premise_names_who_made_it()
    {
        // The world for suffix 2007 signs in as the user "boss2007", which the read-back expects
        // as the creator.
        var world = await OrderWorld.CreateAsync(host, "2007");
        // Premises are created from form fields, and the ward comes from the world's own WardA.
        var premise = await world.PostForm("/api/Premise/CreateOrUpdate", new()
        {
            ["AgencyId"] = world.AgencyId.ToString(), ["Code"] = "MB2007", ["CityId"] = "1", ["DistrictId"] = "1", ["WardId"] = world.WardA.ToString(), ["AddressDetail"] = "7 Phố",
        });
        Assert.True((int)premise["Result"]! == 1, premise.ToString());
        // The premise is found by its unique code to get its id for the later calls.
        var id = (int)(await world.Post("/api/Premise/Search", OrderWorld.Page(new { })))["Items"]!.Single(p => (string?)p["Code"] == "MB2007")["Id"]!;
        // The status change is not asserted here; GetById below must show Status 2 next to the
        // creator.
        await world.Post("/api/Premise/ChangeStatus", new { Id = id, Status = 2 });
        var read = await world.Get($"/api/Premise/GetById/{id}");
        Assert.Equal(("boss2007", 2), ((string?)read["CreatedByUserName"], (int)read["Status"]!));
    }

    /// <summary>
    /// The dashboard shows the odometer of the truck in hand: not the shift on the truck driven
    /// before, but the reading of its take-over, then that of a shift begun on it.
    /// </summary>
    [Fact]
    public async Task The_dashboard_reads_the_odometer_of_the_truck_in_hand()
    {
        var world = await OrderWorld.CreateAsync(host, "2055");
        // Two trucks of the same agency are made in order. The first one is driven, and the second
        // is taken over afterwards.
        var (first, second) = (await TruckAsync(world, "29C-20551"), await TruckAsync(world, "29C-20552"));
        // Check-in records 10000. The two attendances on this truck add 10010 and then 10200, and
        // check-out records 10210.
        await world.PostForm("/api/DriverTruck/CheckInTruck", new() { ["TruckId"] = first.ToString(), ["CurrentOdo"] = "10000" });
        await world.PostForm("/api/DriverProfile/Attendance", new() { ["Odo"] = "10010" });
        await world.PostForm("/api/DriverProfile/Attendance", new() { ["Odo"] = "10200" });
        await world.PostForm("/api/DriverTruck/CheckOutTruck", new() { ["TruckId"] = first.ToString(), ["CurrentOdo"] = "10210" });
        // The take-over of the second truck at 50000 must succeed before the dashboard is read.
        var taken = await world.PostForm("/api/DriverTruck/CheckInTruck", new() { ["TruckId"] = second.ToString(), ["CurrentOdo"] = "50000" });
        Assert.True((int)taken["Result"]! == 1, taken.ToString());
        // The dashboard must show 50000, the take-over reading of the truck now in hand, and not
        // the 10200 or 10210 from the first truck.
        Assert.Equal(50_000, (int)(await world.Get("/api/DriverDashboard/GetDashboard"))["CurrentTruckLatestOdo"]!);

        // A shift begun on the second truck at 50020 must replace the take-over reading.
        await world.PostForm("/api/DriverProfile/Attendance", new() { ["Odo"] = "50020" });
        Assert.Equal(50_020, (int)(await world.Get("/api/DriverDashboard/GetDashboard"))["CurrentTruckLatestOdo"]!);
    }

    /// <summary>
    /// Creates a truck for the world's agency from form fields and returns its id, found again by
    /// searching its plate. Single fails when the plate matches no truck or more than one.
    /// </summary>
    private static async Task<int> TruckAsync(OrderWorld world, string plate)
    {
        var created = await world.PostForm("/api/Truck/CreateOrUpdate", new()
        {
            ["LicensePlate"] = plate, ["Brand"] = "Hino", ["Model"] = "300", ["AgencyId"] = world.AgencyId.ToString(), ["RegistrationInfo"] = "",
        });
        // The create call returns no id, so a failed create is caught here rather than at the
        // search.
        Assert.True((int)created["Result"]! == 1, created.ToString());
        return (int)(await world.Post("/api/Truck/TruckSearch", OrderWorld.Page(new { Keyword = plate })))["Items"]!.Single(t => (string?)t["LicensePlate"] == plate)["Id"]!;
    }
}

/*
 * Exercises the report endpoints of the hosted program end to end. Each test logs in through
 * HostedFounder and seeds agencies, customers, users, orders or fuel refills straight into
 * LadaDbContext. It then posts a SmartTable-shaped filter and checks counts, sums or Excel exports
 * against fees it chose. Seeding goes through AddAsync, which saves each entity in a scope of its
 * own, so generated ids are ready for the next entity and for the filter. Reads go through
 * PostAsync, which wraps the predicate with Body, requires HTTP 200 and a Result of 1 or none, and
 * returns the JSON as a JObject. The tests share one host and database, so each uses its own user
 * names and agency codes and picks rows by the ids it made.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Report.Orders;
using Soldevel.BackEnd.Tests.Startup;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Tests.Reports;

/// <summary>
/// The report routines on PostgreSQL: each test makes its own orders (or refills), on a day or an
/// agency of its own, then reads the report's rows and totals through the program.
/// </summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class ReportRoutineTests : IClassFixture<ProgramHost>
{
    /// <summary>
    /// One password shared by every user these tests create and then sign in as.
    /// </summary>
    private const string Password = "Report-Test-9x";
    /// <summary>
    /// The program fixture shared by all tests of the class, so data seeded by one test is visible
    /// to the others.
    /// </summary>
    private readonly ProgramHost _host;

    /// <summary>
    /// xUnit hands in the same ProgramHost instance for every test of this class.
    /// </summary>
    public ReportRoutineTests(ProgramHost host) => _host = host;

    [Fact]
    public async Task Revenue_by_agency_ward_and_detail_count_the_orders_made_and_the_export_holds_them()
    {
        // Each test logs in with a user name and phone number no other test uses, so logins on the
        // shared host don't clash.
        var (client, founderId) = await LoginAsync("rev1", "0900000101");
        // The agency, ward and customer are saved one after another because each later entity
        // needs the id the previous save produced.
        var agency = await AddAsync(new Agency { Code = "BC-DS1", Name = "Bưu cục Doanh số", AgencyType = AgencyType.PickUpAndDelivery });
        var ward = await AddAsync(new Location { Name = "Phường Thử", NameWithType = "Phường Thử", AgencyId = agency.Id, ParentId = 1 });
        var customer = await AddAsync(new Customer { FullName = "Khách DS", ManagerId = founderId });
        // All three orders share this moment, which lies inside the period built below.
        var now = DateTimeOffset.Now;
        // Fees 30,000 New, 50,000 Delivered and 20,000 Cancel: the totals below add up to 100,000,
        // so the cancelled fee counts toward TotalRevenue.
        await AddAsync(NewOrder("DS1-NEW", customer.Id, founderId, agency.Id, OrderStatus.New, 30_000, now, wardId: ward.Id));
        var done = await AddAsync(NewOrder("DS1-DONE", customer.Id, founderId, agency.Id, OrderStatus.Delivered, 50_000, now, wardId: ward.Id));
        await AddAsync(NewOrder("DS1-CANCEL", customer.Id, founderId, agency.Id, OrderStatus.Cancel, 20_000, now, wardId: ward.Id));
        // Whole-day strings from yesterday to tomorrow keep the orders made now inside the period,
        // whichever side of midnight the day boundary falls.
        var period = new { FromDate = now.AddDays(-1).ToString("yyyy-MM-dd"), ToDate = now.AddDays(1).ToString("yyyy-MM-dd") };

        // Other tests' agencies show up in the same report, so the row is picked by this test's
        // agency id; Single fails on zero or several matches.
        var byAgency = (await PostAsync(client, "/api/RevenueReport/OrderRevenueByAgency", period))["Items"]!
            .Single(i => (int)i["AgencyId"]! == agency.Id);
        Assert.Equal((1, 50_000m, 1, 3, 100_000m), ((int)byAgency["NewCount"]!, (decimal)byAgency["DoneRevenue"]!,
            (int)byAgency["CancelledCount"]!, (int)byAgency["TotalCount"]!, (decimal)byAgency["TotalRevenue"]!));

        // The ward was created with AgencyId set to this agency, so its row must name that agency
        // as the covering one and hold all three orders.
        var byWard = (await PostAsync(client, "/api/RevenueReport/OrderRevenueByWard", new { period.FromDate, period.ToDate, AddressType = 1 }))["Items"]!
            .Single(i => (int)i["WardId"]! == ward.Id);
        Assert.Equal((3, agency.Id), ((int)byWard["TotalCount"]!, (int)byWard["CoverageAgencyId"]!));

        // Dimension 1 with Key set to the agency id and StatusGroup 3 must leave only the
        // delivered order of the three.
        var detail = await PostAsync(client, "/api/RevenueReport/OrderRevenueDetail",
            new { period.FromDate, period.ToDate, Dimension = 1, Key = agency.Id, StatusGroup = 3 });
        Assert.Equal(1, (int)detail["TotalRecord"]!);
        Assert.Equal(done.Code, (string)detail["Items"]![0]!["OrderCode"]!);

        // The export answers with a file, not JSON, so it is posted directly instead of through
        // PostAsync, with the same Body wrapping and naming options.
        var export = await client.PostAsJsonAsync("/api/RevenueReport/OrderRevenueByAgency/Export", Body(period), AsNamed);
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        // The response bytes are loaded as a workbook in memory.
        using var package = new ExcelPackage(new MemoryStream(await export.Content.ReadAsByteArrayAsync()));
        var sheet = package.Workbook.Worksheets.First();
        // Scans rows 1 to the last used row for the one whose first cell shows this agency's code;
        // Single fails if the code is missing or repeated.
        var row = Enumerable.Range(1, sheet.Dimension.End.Row).Single(r => sheet.Cells[r, 1].Text == agency.Code);
        // Two dimension columns, then count and revenue for New, InProgress, Done, Cancelled, Total.
        Assert.Equal(100_000m, Convert.ToDecimal(sheet.Cells[row, 12].Value));
    }

    /// <summary>A reader who is no Founder and manages a region agency sees that agency's own orders.</summary>
    [Fact]
    public async Task A_region_agencys_manager_sees_its_orders_in_the_revenue_by_agency()
    {
        // Only the founder's id is needed here, to own the customer; the report is read by another
        // user.
        var (_, founderId) = await LoginAsync("rev9", "0900000109");
        // The reader gets no Founder login, only the role named after the endpoint, so the region
        // agency is the sole thing that grants access to rows.
        var reader = new User { UserName = "region-rev9", Email = "region-rev9@example.com", PhoneNumber = "0900000119" };
        using (var scope = _host.Services.CreateScope())
        {
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();
            // The role is made only when absent, so a host where it already exists gets no
            // duplicate.
            if (await roles.FindByNameAsync("RevenueReport.OrderRevenueByAgency") == null)
                await roles.CreateAsync(new Role { Name = "RevenueReport.OrderRevenueByAgency" });
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            // Creation is asserted so the sign-in below is never tried for a user that was not
            // made.
            Assert.True((await users.CreateAsync(reader, Password)).Succeeded);
            await users.AddToRoleAsync(reader, "RevenueReport.OrderRevenueByAgency");
        }
        // The reader is set as this regional agency's manager; that link is what the test expects
        // to expose the agency's orders.
        var region = await AddAsync(new Agency { Code = "KV-DS9", Name = "Khu vực Doanh số", AgencyType = AgencyType.RegionalAgency, ManagerId = reader.Id });
        var customer = await AddAsync(new Customer { FullName = "Khách Khu Vực", ManagerId = founderId });
        var now = DateTimeOffset.Now;
        await AddAsync(NewOrder("DS9-NEW", customer.Id, founderId, region.Id, OrderStatus.New, 30_000, now));
        // Signs in only after all seeding, using the shared password.
        var client = await HostedFounder.SignInAsync(_host, "region-rev9", Password);

        // Assert.Single checks the reader sees exactly one agency row across the whole database:
        // the one it manages, with its one New order.
        var row = Assert.Single((await PostAsync(client, "/api/RevenueReport/OrderRevenueByAgency",
            new { FromDate = now.AddDays(-1).ToString("yyyy-MM-dd"), ToDate = now.AddDays(1).ToString("yyyy-MM-dd") }))["Items"]!);
        Assert.Equal((region.Id, 1), ((int)row["AgencyId"]!, (int)row["TotalCount"]!));
    }

    [Fact]
    public async Task Sale_revenue_reports_count_the_sales_orders_by_state_and_payment()
    {
        // The founder's client reads the reports; the orders belong to a separate sale user.
        var (client, _) = await LoginAsync("rev2", "0900000102");
        var sale = await CreateUserAsync("sale-rev2");
        var agency = await AddAsync(new Agency { Code = "BC-DS2", Name = "Bưu cục Sale", AgencyType = AgencyType.PickUpAndDelivery });
        var customer = await AddAsync(new Customer { FullName = "Khách Sale", ManagerId = sale.Id });
        // Seeds the four-order set: 30,000 New, 40,000 Shipping, 50,000 Delivered, 20,000 Cancel.
        await AddSaleOrdersAsync("DS2", customer.Id, sale.Id, agency.Id, DateTimeOffset.Now);
        // UTC times a day either side of now, plus SaleId, narrow every report below to this
        // sale's four orders.
        var period = new { StartDate = DateTimeOffset.UtcNow.AddDays(-1), EndDate = DateTimeOffset.UtcNow.AddDays(1), SaleId = sale.Id };

        // One row per state, and 140,000 equals 30,000 + 40,000 + 50,000 + 20,000, so this report
        // keeps the cancelled fee.
        var bySale = (await PostAsync(client, "/api/RevenueReport/SaleRevenueStatistics", period))["Items"]!.Single();
        Assert.Equal((4, 1, 1, 1, 1, 140_000m), ((int)bySale["TotalOrders"]!, (int)bySale["WaitPickup"]!, (int)bySale["Delivering"]!,
            (int)bySale["DeliverySuccess"]!, (int)bySale["Cancelled"]!, (decimal)bySale["TotalRevenue"]!));

        // Cancelled orders stay out; the paid one was handed in, the shipping one is held by its driver.
        var paid = (await PostAsync(client, "/api/RevenueReport/OrderRevenueBySale", period))["Items"]!
            .Single(i => (int)i["SaleId"]! == sale.Id);
        // Three orders after dropping the cancel; only the delivered order's 50,000, handed in to
        // the cashier, is recognized, while the driver-held 40,000 counts as waiting confirmation.
        Assert.Equal((3, 1, 1, 1, 50_000m), ((int)paid["TotalOrders"]!, (int)paid["UnpaidOrders"]!,
            (int)paid["WaitingConfirmationOrders"]!, (int)paid["PaidOrders"]!, (decimal)paid["RecognizedRevenue"]!));

        // Filtering by customer gives one row carrying the same 140,000 as the sale statistics.
        var byCustomer = await PostAsync(client, "/api/RevenueReport/CustomerRevenue", new { period.StartDate, period.EndDate, CustomerId = customer.Id });
        Assert.Equal((1, 140_000m), ((int)byCustomer["TotalRecord"]!, (decimal)byCustomer["Items"]![0]!["TotalRevenue"]!));
    }

    [Fact]
    public async Task Order_production_route_and_debt_reports_count_the_orders_of_their_day()
    {
        // The founder id is needed later as the caller of the debt service.
        var (client, founderId) = await LoginAsync("rev3", "0900000103");
        var sale = await CreateUserAsync("sale-rev3");
        var agency = await AddAsync(new Agency { Code = "BC-DS3", Name = "Bưu cục Sản lượng", AgencyType = AgencyType.PickUpAndDelivery });
        // A city of this test's own, set as the source city of the orders, is what the route
        // report filters on.
        var city = await AddAsync(new Location { Name = "Tỉnh Thử Ba", NameWithType = "Tỉnh Thử Ba" });
        var customer = await AddAsync(new Customer { FullName = "Khách SL", ManagerId = sale.Id });
        // A day of this test's own, since the founder's production report counts every sale.
        var day = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-100).AddHours(6), TimeSpan.Zero);
        // Passing city.Id stores it on each order's source address.
        await AddSaleOrdersAsync("DS3", customer.Id, sale.Id, agency.Id, day, city.Id);
        // The window runs from 00:00 to 12:00 UTC of that day and holds the orders made at 06:00.
        var period = new { StartDate = day.AddHours(-6), EndDate = day.AddHours(6) };

        // The four orders fall one into each state column.
        var production = (await PostAsync(client, "/api/Report/OrderProduction", period))["Items"]!.Single();
        Assert.Equal((4, 1, 1, 1, 1), ((int)production["TotalOrders"]!, (int)production["WaitPickup"]!,
            (int)production["Delivering"]!, (int)production["Delivered"]!, (int)production["Cancelled"]!));

        // The route report splits by status, so the four orders are summed over its rows rather
        // than read from one.
        var routes = (await PostAsync(client, "/api/Report/OrderReportByRoute", new { period.StartDate, period.EndDate, SourceCityIds = new[] { city.Id } }))["Items"]!;
        Assert.Equal(4, routes.Sum(r => (int)r["OrderCount"]!));
        // The row with this status name carries 50,000, the fee of the delivered order.
        Assert.Equal(50_000m, (decimal)routes.Single(r => (string)r["OrderStatusName"]! == "Hoàn thành")["TotalRevenue"]!);

        // The debt report has no endpoint of its own: read it through the program's service.
        using var scope = _host.Services.CreateScope();
        // Param builds the same SmartTableParam an endpoint would bind; founderId is passed as the
        // caller.
        var debt = (await scope.ServiceProvider.GetRequiredService<IOrderReportService>().GetSaleDebtReportAsync(
            Param(new { period.StartDate, period.EndDate, SaleId = sale.Id }), founderId)).Items.Single();
        // Worked: the cancel is left out, giving 3 orders and 120,000 (30,000 + 40,000 + 50,000);
        // the driver-held 40,000 and the cashier-received 50,000 make 90,000 collected over 2
        // orders.
        Assert.Equal((3, 90_000m, 120_000m, 2), (debt.TotalOrders, debt.TotalCollected, debt.TotalRevenue, debt.CollectedOrders));
    }

    [Fact]
    public async Task Order_backlog_counts_an_agencys_open_orders_by_age()
    {
        // Order ages are set through CreatedTime: 2, 9 and 3 days before now.
        var (client, founderId) = await LoginAsync("rev4", "0900000104");
        var agency = await AddAsync(new Agency { Code = "BC-DS4", Name = "Bưu cục Tồn", AgencyType = AgencyType.PickUpAndDelivery });
        var customer = await AddAsync(new Customer { FullName = "Khách Tồn", ManagerId = founderId });
        var now = DateTimeOffset.Now;
        await AddAsync(NewOrder("DS4-NEW", customer.Id, founderId, agency.Id, OrderStatus.New, 30_000, now.AddDays(-2)));
        var late = await AddAsync(NewOrder("DS4-SHIP", customer.Id, founderId, agency.Id, OrderStatus.Shipping, 40_000, now.AddDays(-9)));
        await AddAsync(NewOrder("DS4-DONE", customer.Id, founderId, agency.Id, OrderStatus.Delivered, 50_000, now.AddDays(-3)));
        // Limits the backlog to this test's agency so other tests' open orders stay out.
        var filter = new { AgencyIds = new[] { agency.Id } };

        // GrandTotal 2 counts the New and Shipping orders; the Delivered one is not open.
        var group = (await PostAsync(client, "/api/OrderBacklog/GetSummaryByAgency", filter))["Agencies"]!.Single();
        Assert.Equal(2, (int)group["GrandTotal"]!);
        var items = group["Items"]!;
        // The 2-day-old New order lands in the D2 bucket of status row 1.
        Assert.Equal(1, (int)items.Single(i => (int)i["StatusOrder"]! == 1)["D2"]!);
        // The 9-day-old Shipping order's 40,000 fee lands in the 7-days-and-over fee bucket of
        // status row 6.
        Assert.Equal(40_000m, (decimal)items.Single(i => (int)i["StatusOrder"]! == 6)["FeeD7Plus"]!);

        // The detail for status 6 must list only the late Shipping order.
        var detail = await PostAsync(client, "/api/OrderBacklog/GetDetail", new { filter.AgencyIds, StatusOrder = 6 });
        Assert.Equal((1, late.Code), ((int)detail["TotalRecord"]!, (string)detail["Items"]![0]!["OrderCode"]!));
    }

    /// <summary>A backlog reader who belongs to no agency sees no agency's orders and no fees.</summary>
    [Fact]
    public async Task A_backlog_reader_without_an_agency_sees_no_orders()
    {
        // The founder owns the customer and the order; the reader made below is tied to no agency.
        var (_, founderId) = await LoginAsync("rev8", "0900000108");
        var agency = await AddAsync(new Agency { Code = "BC-DS8", Name = "Bưu cục Tồn Tám", AgencyType = AgencyType.PickUpAndDelivery });
        var customer = await AddAsync(new Customer { FullName = "Khách Tồn Tám", ManagerId = founderId });
        // A 9-day-old Shipping order that would appear in the backlog for a reader allowed to see
        // this agency.
        await AddAsync(NewOrder("DS8-SHIP", customer.Id, founderId, agency.Id, OrderStatus.Shipping, 40_000, DateTimeOffset.Now.AddDays(-9)));
        using (var scope = _host.Services.CreateScope())
        {
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();
            // As above, the role is created only when missing.
            if (await roles.FindByNameAsync("OrderBacklog.GetSummary") == null)
                await roles.CreateAsync(new Role { Name = "OrderBacklog.GetSummary" });
            var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
            var reader = new User { UserName = "backlog-rev8", Email = "backlog-rev8@example.com", PhoneNumber = "0900000118" };
            Assert.True((await users.CreateAsync(reader, Password)).Succeeded);
            await users.AddToRoleAsync(reader, "OrderBacklog.GetSummary");
        }
        // Signs in as the role-only reader.
        var client = await HostedFounder.SignInAsync(_host, "backlog-rev8", Password);

        // Even though the agency is named in the filter, the reader gets no agency groups and fees
        // are hidden.
        var summary = await PostAsync(client, "/api/OrderBacklog/GetSummaryByAgency", new { AgencyIds = new[] { agency.Id } });
        Assert.Empty(summary["Agencies"]!);
        Assert.False((bool)summary["ShowFee"]!);
    }

    /// <summary>One agency id sent as a string, not a list, still filters the backlog on that agency.</summary>
    [Fact]
    public async Task Order_backlog_filters_on_one_agency_id_sent_as_a_string()
    {
        // Two agencies with one New order each, so a filter that ignored the id would return two
        // groups.
        var (client, founderId) = await LoginAsync("rev48", "0900000148");
        var customer = await AddAsync(new Customer { FullName = "Khách Tồn Chuỗi", ManagerId = founderId });
        // Collects the new agency ids in the order the agencies were made.
        var agencyIds = new List<int>();
        foreach (var code in new[] { "BC-DS48A", "BC-DS48B" })
        {
            var agency = await AddAsync(new Agency { Code = code, Name = "Bưu cục " + code, AgencyType = AgencyType.PickUpAndDelivery });
            await AddAsync(NewOrder(code + "-NEW", customer.Id, founderId, agency.Id, OrderStatus.New, 30_000, DateTimeOffset.Now.AddDays(-2)));
            agencyIds.Add(agency.Id);
        }

        // The id of the second agency is sent as a bare string; Single plus the checked AgencyId
        // prove only that agency came back.
        var group = (await PostAsync(client, "/api/OrderBacklog/GetSummaryByAgency", new { AgencyIds = agencyIds[1].ToString() }))["Agencies"]!.Single();
        Assert.Equal((agencyIds[1], 1), ((int)group["AgencyId"]!, (int)group["GrandTotal"]!));
    }

    [Fact]
    public async Task Fuel_refill_report_by_truck_sums_the_approved_refills_and_the_export_holds_them()
    {
        // The client is only used for reading; refills are seeded straight into the database.
        var (client, _) = await LoginAsync("rev5", "0900000105");
        var driver = await CreateUserAsync("driver-rev5");
        var agency = await AddAsync(new Agency { Code = "BC-DS5", Name = "Bưu cục Xe", AgencyType = AgencyType.PickUpAndDelivery });
        var truck = await AddAsync(new Truck { LicensePlate = "29C-555.55", Brand = "Hino", Model = "300", AgencyId = agency.Id });
        var now = DateTimeOffset.Now;
        // Worked: the approved refills are 10 L for 200,000 by fuel card and 20 L for 400,000 in
        // cash; the pending 5 L for 100,000 must stay out of every total.
        foreach (var (liters, amount, method, status) in new[] { (10m, 200_000m, FuelRefillPaymentMethod.FuelCard, FuelRefillStatus.Approved),
                     (20m, 400_000m, FuelRefillPaymentMethod.Cash, FuelRefillStatus.Approved), (5m, 100_000m, FuelRefillPaymentMethod.Cash, FuelRefillStatus.Pending) })
            await AddAsync(new FuelRefill { TruckId = truck.Id, DriverId = driver.Id, RefillTime = now, DistanceKm = 100, ActualLiters = liters,
                Amount = amount, PaymentMethod = method, Status = status, CreatedTime = now });
        // StartDate and EndDate a day either side of now, with TruckIds, keep the report to this
        // truck.
        var filter = new { StartDate = now.AddDays(-1), EndDate = now.AddDays(1), TruckIds = new[] { truck.Id } };

        var byTruck = (await PostAsync(client, "/api/FuelRefillReport/GetByTruck", filter))["Items"]!.Single();
        // Worked: 2 refills, 600,000 in all, 200,000 by card, and 600,000 / 30 L = 20,000 per
        // liter; the driver is listed in the details.
        Assert.Equal((2, 600_000m, 200_000m, 20_000m, driver.Id), ((int)byTruck["TotalRefillCount"]!, (decimal)byTruck["TotalActualAmount"]!,
            (decimal)byTruck["TotalCardAmount"]!, (decimal)byTruck["AvgUnitPrice"]!, (int)byTruck["DriverDetails"]![0]!["DriverId"]!));

        // This export answers with JSON carrying a file path, not with the file bytes.
        var export = await PostAsync(client, "/api/FuelRefillReport/ExportByTruck", filter);
        using var package = new ExcelPackage(new FileInfo((string)export["FilePath"]!));
        // Reads every cell value of the first sheet to search for the expected text and number.
        var cells = package.Workbook.Worksheets.First().Cells.Select(c => c.Value).ToList();
        // The truck label joins plate, brand and model as "plate - brand model".
        Assert.Contains("29C-555.55 - Hino 300", cells.OfType<string>());
        // Numeric cells may be stored as double or decimal, so both are converted before the
        // 600,000 is looked for.
        Assert.Contains(600_000m, cells.Where(v => v is double or decimal).Select(Convert.ToDecimal));
    }

    /// <summary>A refill made at 06:00 (+07), before UTC's day turns, is listed on its own day.</summary>
    [Fact]
    public async Task A_refill_made_before_seven_in_the_morning_is_listed_on_its_own_day()
    {
        var (client, _) = await LoginAsync("rev7", "0900000107");
        var agency = await AddAsync(new Agency { Code = "BC-DS7", Name = "Bưu cục Sáng", AgencyType = AgencyType.PickUpAndDelivery });
        var truck = await AddAsync(new Truck { LicensePlate = "29C-777.07", Brand = "Hino", Model = "300", AgencyId = agency.Id });
        // 06:00 at +07 is 23:00 UTC of the previous day, which is what the day grouping must not
        // fall for.
        var at = new DateTimeOffset(2026, 3, 15, 6, 0, 0, TimeSpan.FromHours(7));
        // A multipart form whose file part, named Files with file name bill.png, carries the bytes
        // decoded from the base64 text.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==")), "Files", "bill.png" } };
        // Each form field is added by name as text; RefillTime goes as a round-trip "o" string so
        // its +07 offset is kept.
        foreach (var (name, value) in new[] { ("TruckId", $"{truck.Id}"), ("CurrentOdo", "1000"), ("PreviousOdo", "0"), ("Amount", "500000"),
                     ("UnitPrice", "25000"), ("RefillTime", at.ToString("o")), ("PaymentMethod", "1"), ("MediaTypes", "1") })
            form.Add(new StringContent(value), name);
        // Result 1 in the answer shows the refill was stored through the endpoint, not seeded
        // directly.
        Assert.Equal(1, (int)JObject.Parse(await (await client.PostAsync("/api/FuelCard/CreateOrUpdateRefill", form)).Content.ReadAsStringAsync())["Result"]!);

        // Start and end are the same moment, so the window is the refill's own day; Statuses holds
        // 0.
        var day = (await PostAsync(client, "/api/FuelRefillReport/GetByDate", new { StartDate = at, EndDate = at, TruckIds = new[] { truck.Id }, Statuses = new[] { 0 } }))["Items"]!.Single();
        // The refill is listed under its local day with its 500,000 amount.
        Assert.Equal((new DateTime(2026, 3, 15), 500_000m), ((DateTime)day["RefillDate"]!, (decimal)day["TotalActualAmount"]!));
    }

    [Fact]
    public async Task Kpi_actuals_of_a_sale_count_its_revenue_orders_and_active_customers()
    {
        // Logging in seeds the founder; the KPI providers are called directly and need no client.
        await LoginAsync("rev6", "0900000106");
        var sale = await CreateUserAsync("sale-rev6");
        var agency = await AddAsync(new Agency { Code = "BC-DS6", Name = "Bưu cục KPI", AgencyType = AgencyType.PickUpAndDelivery });
        var customer = await AddAsync(new Customer { FullName = "Khách KPI", ManagerId = sale.Id });
        await AddSaleOrdersAsync("DS6", customer.Id, sale.Id, agency.Id, DateTimeOffset.Now);
        // The context names the sale as subject and a period a day either side of now.
        var context = new KpiActualContext { SubjectId = sale.Id, FromDate = DateTimeOffset.Now.AddDays(-1), ToDate = DateTimeOffset.Now.AddDays(1) };

        using var scope = _host.Services.CreateScope();
        // All registered KPI providers are resolved from one scope, which stays open while they
        // run.
        var providers = scope.ServiceProvider.GetServices<IKpiActualProvider>().ToList();
        // Picks the provider by its code; Single fails if none or several share the code.
        async Task<decimal> Actual(string code) => (await providers.Single(p => p.Code == code).GetActualAsync(context)).Value;
        // The cancelled order stays out of the sale's revenue and order count.
        Assert.Equal(120_000m, await Actual(KpiSourceCodes.SalesRevenue));
        // New, Shipping and Delivered make 3; the single customer with orders gives 1 active
        // customer.
        Assert.Equal(3m, await Actual(KpiSourceCodes.SalesOrderCount));
        Assert.Equal(1m, await Actual(KpiSourceCodes.SalesActiveCustomers));
    }

    /// <summary>Four orders of one sale: waiting for pickup (unpaid), shipping (fee held by the driver), delivered (fee handed in to the cashier), cancelled.</summary>
    private async Task AddSaleOrdersAsync(string prefix, int customerId, int saleId, int agencyId, DateTimeOffset created, int cityId = 0)
    {
        // New and Cancel keep the default NotCollectedYet stage, so their collected time stays
        // null.
        await AddAsync(NewOrder($"{prefix}-NEW", customerId, saleId, agencyId, OrderStatus.New, 30_000, created, cityId: cityId));
        // The Shipping fee sits with the driver, the Delivered fee has reached the cashier; both
        // get a collected time.
        await AddAsync(NewOrder($"{prefix}-SHIP", customerId, saleId, agencyId, OrderStatus.Shipping, 40_000, created, OrderFeeStage.HeldByDriver, cityId));
        await AddAsync(NewOrder($"{prefix}-DONE", customerId, saleId, agencyId, OrderStatus.Delivered, 50_000, created, OrderFeeStage.CashierReceived, cityId));
        await AddAsync(NewOrder($"{prefix}-CANCEL", customerId, saleId, agencyId, OrderStatus.Cancel, 20_000, created, cityId: cityId));
    }

    /// <summary>
    /// Builds an unsaved order whose sale agency and operating agency are the same; CollectAmount
    /// is always 100,000 and the fee is paid at the source.
    /// </summary>
    private static Order NewOrder(string code, int customerId, int saleId, int agencyId, OrderStatus status, decimal fee,
        DateTimeOffset at, OrderFeeStage stage = OrderFeeStage.NotCollectedYet, int cityId = 0, int wardId = 0) => new()
    {
        Code = code, CustomerId = customerId, SaleId = saleId, SaleAgencyId = agencyId, CreatedTime = at, UpdatedTime = at,
        OrderOps = new OrderOps { Status = status, AgencyId = agencyId, CreatedTime = at, UpdatedTime = at },
        OrderFin = new OrderFin { Fee = fee, CollectAmount = 100_000, PayFeeType = PayFeeType.Source, SourceFeeStage = stage,
            SourceFeeCollectedTime = stage == OrderFeeStage.NotCollectedYet ? null : at, CreatedTime = at },
        Addresses =
        {
            new OrderAddress { AddressType = AddressType.Source, CityId = cityId, WardId = wardId, CreatedTime = at },
            new OrderAddress { AddressType = AddressType.Destination, CreatedTime = at },
        },
    };

    /// <summary>
    /// Saves one entity in a scope and context of its own and returns it with its generated key set
    /// by SaveChangesAsync; the context is disposed before the entity is reused.
    /// </summary>
    private async Task<T> AddAsync<T>(T entity) where T : class
    {
        using var scope = _host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        db.Add(entity);
        await db.SaveChangesAsync();
        return entity;
    }

    /// <summary>
    /// Creates a plain user with the shared password and a derived email; a failure shows
    /// Identity's error descriptions in the assertion.
    /// </summary>
    private async Task<User> CreateUserAsync(string userName)
    {
        using var scope = _host.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
        var user = new User { UserName = userName, Email = $"{userName}@example.com", FullName = userName.ToUpperInvariant() };
        var created = await users.CreateAsync(user, Password);
        Assert.True(created.Succeeded, string.Join("; ", created.Errors.Select(e => e.Description)));
        return user;
    }

    /// <summary>
    /// Returns both the signed-in client and the logged-in user's id.
    /// </summary>
    private Task<(HttpClient Client, int UserId)> LoginAsync(string userName, string phone) => HostedFounder.LogInAsync(_host, userName, phone);

    /// <summary>The filter keys keep their case: the services read them by name.</summary>
    private static readonly JsonSerializerOptions AsNamed = new();

    /// <summary>
    /// Wraps the filter in the SmartTable search shape; page 1 of 20 rows caps how many items any
    /// list can return.
    /// </summary>
    private static object Body(object predicate) => new { Search = new { PredicateObject = predicate }, Pagination = new { PageIndex = 1, PageSize = 20 } };

    /// <summary>
    /// Round-trips the same body through Newtonsoft JSON to build a SmartTableParam for calling a
    /// service directly.
    /// </summary>
    private static SmartTableParam Param(object predicate) => JsonConvert.DeserializeObject<SmartTableParam>(JsonConvert.SerializeObject(Body(predicate)))!;

    /// <summary>
    /// Shared read path for the JSON endpoints.
    /// </summary>
    private static async Task<JObject> PostAsync(HttpClient client, string route, object predicate)
    {
        var response = await client.PostAsJsonAsync(route, Body(predicate), AsNamed);
        var body = await response.Content.ReadAsStringAsync();
        // A non-200 answer fails with the route, status code and body in the message.
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{route}: {(int)response.StatusCode} {body}");
        var result = JObject.Parse(body);
        // A Result field is optional, but when present it must be 1; otherwise the body is shown.
        Assert.True((int?)result["Result"] is null or 1, $"{route}: {body}");
        return result;
    }
}

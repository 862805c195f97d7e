/*
 * Drives the hosted program over HTTP to check that orders, exports, promotions, wallets, staff
 * records and order money come back the way the program should have computed them. Each test
 * builds an OrderWorld under a distinct suffix on the ProgramHost that all tests in the collection
 * share, and makes its input only through endpoints. Because other tests write to the same store
 * at the same time, tests find their rows by id, code or customer. Money totals are compared as
 * differences between a before and an after reading, not as absolute values. OrderAsync, FeesAsync
 * and ReadDeleteAsync are shared read helpers.
 */
using System.Net;
using System.Net.Http.Json;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using OutsideServices;
using Soldevel.BackEnd.Infrastructures.Services.Promotions;
using Soldevel.BackEnd.Tests.OutsideServices;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.Orders;

/// <summary>
/// Orders, promotions and rewards through the real program: each test makes its input through the
/// endpoints and checks what the program computed from it.
/// </summary>
[Collection(ProgramCollection.Name)]
public class OrderPartTests(ProgramHost host) : IClassFixture<ProgramHost>, IClassFixture<OutsideServicesStandIn>
{
    /// <summary>
    /// Returns the full search item of the given order among the world's customer orders. Single
    /// fails the test when the id is missing or appears more than once.
    /// </summary>
    private static async Task<JToken> OrderAsync(OrderWorld world, int orderId)
        => (await world.Post("/api/Order/Search", OrderWorld.Page(new { world.CustomerId })))["Items"]!.Single(i => (int)i["Id"]! == orderId);

    /// <summary>The cash flow's fee line and its fee detail total, for the days from..to.</summary>
    private static async Task<(decimal Line, decimal Detail)> FeesAsync(OrderWorld world, DateTimeOffset from, DateTimeOffset to) => (
        (await world.Post("/api/FinanceReport/CashFlow", new { StartDate = from, EndDate = to, ViewMode = "daily" }))["Inflows"]!
            .Where(l => (string?)l["Category"] == "Fee").Sum(l => (decimal)l["TotalAmount"]!),
        (decimal)(await world.Get($"/api/FinanceReport/CashFlow/FeeDetail?startDate={from:yyyy-MM-dd}&endDate={to:yyyy-MM-dd}"))["TotalAmount"]!);

    /// <summary>
    /// A customer without a login account orders; the order is priced from its price list, keeps
    /// its charge weight and is stored New; it is cancelled once, restored once, and a refused
    /// change says so.
    /// </summary>
    [Fact]
    public async Task A_new_order_is_priced_stored_new_and_cancelled_once()
    {
        // The world's customer has no login account, so the order is placed by the world's
        // signed-in staff client.
        var world = await OrderWorld.CreateAsync(host, "1001");
        var orderId = await world.CreateOrderAsync("cancel-once");
        var order = await OrderAsync(world, orderId);
        // The fee must equal OrderWorld.Fee, the price the world's price list gives this order.
        Assert.Equal(OrderWorld.Fee, (decimal)order["OrderFin"]!["Fee"]!);
        Assert.Equal(2_000, (int)order["OrderFin"]!["ChargeWeight"]!); // the 2 kg it was priced by, in grams
        Assert.Equal((int)OrderStatus.New, (int)order["OrderOps"]!["Status"]!);
        Assert.Equal((int)OrderPhysicalStatus.New, (int)order["OrderOps"]!["PhysicalStatus"]!);

        // The first cancel returns 1. The second must not, so repeating the cancel is refused
        // rather than applied twice.
        Assert.Equal(1, (int)(await world.Put("/api/Order/Cancel", new { Id = orderId }))["Result"]!);
        Assert.NotEqual(1, (int)(await world.Put("/api/Order/Cancel", new { Id = orderId }))["Result"]!);
        // The status is checked after the refused second cancel, so the refusal did not change it.
        Assert.Equal((int)OrderStatus.Cancel, (int)(await OrderAsync(world, orderId))["OrderOps"]!["Status"]!);
        // RemoveCancel follows the same rule: once accepted, then refused.
        Assert.Equal(1, (int)(await world.Put("/api/Order/RemoveCancel", new { Id = orderId }))["Result"]!);
        Assert.NotEqual(1, (int)(await world.Put("/api/Order/RemoveCancel", new { Id = orderId }))["Result"]!);
    }

    /// <summary>The order list's export downloads, and a filter alone is enough for the export by filter.</summary>
    [Fact]
    public async Task Exports_download_and_a_filter_alone_selects_the_orders()
    {
        var world = await OrderWorld.CreateAsync(host, "1002");
        await world.CreateOrderAsync("export");

        // The export wraps the usual paged search in SearchParam. The world's customer has exactly
        // one order, so TotalRecords is 1.
        var export = await world.Post("/api/Order/Export", new { SearchParam = OrderWorld.Page(new { world.CustomerId }) });
        Assert.Equal(1, (int)export["TotalRecords"]!);
        // The returned file name is added to the download path. The body must be non-empty, not
        // just a success status.
        var download = await world.Client.GetAsync("/api/Order/Download/" + (string)export["FileName"]!);
        Assert.True(download.IsSuccessStatusCode, (string)export["FileName"]!);
        Assert.NotEmpty(await download.Content.ReadAsByteArrayAsync());

        // Only CustomerIds is sent: there are no paging or other fields, yet the export must
        // succeed and name a file.
        var byFilter = await world.Post("/api/OrderExport/export-with-filter", new { CustomerIds = new[] { world.CustomerId } });
        Assert.True((int)byFilter["Result"]! == 1, byFilter.ToString());
        var file = await world.Client.GetAsync("/api/OrderExport/download/" + (string)byFilter["FileName"]!);
        Assert.True(file.IsSuccessStatusCode, byFilter.ToString());
    }

    /// <summary>A signed-in user without an order export right neither lists nor downloads the exported files.</summary>
    [Fact]
    public async Task Exported_files_are_listed_and_downloaded_only_with_an_export_right()
    {
        var world = await OrderWorld.CreateAsync(host, "1016");
        await world.CreateOrderAsync("export-right");
        // The boss makes a real file so that the download URLs below name an existing file.
        var byFilter = await world.Post("/api/OrderExport/export-with-filter", new { CustomerIds = new[] { world.CustomerId } });
        var driver = await HostedFounder.SignInAsync(host, world.DriverName, OrderWorld.Password);
        // Six URLs are checked. The three ending in '/' get the file name appended, and the other
        // three are the file lists. Each one must return 403 to the driver, who has no export
        // right.
        foreach (var url in new[] { "/api/OrderExport/files", "/api/OrderExport/download/", "/api/ExportOrder/files", "/api/ExportOrder/download/", "/api/FinanceExcelExport/Files", "/api/FinanceExcelExport/Download/" })
            Assert.Equal(HttpStatusCode.Forbidden, (await driver.GetAsync(url.EndsWith('/') ? url + (string)byFilter["FileName"]! : url)).StatusCode);
    }

    /// <summary>An export by filter that matches no order says so instead of naming a file.</summary>
    [Fact]
    public async Task An_export_by_filter_that_matches_no_order_is_refused()
    {
        var world = await OrderWorld.CreateAsync(host, "1853");
        // The world's customer has no order yet, so the filter matches nothing. The raw response
        // is read so both the status code and the body can be checked.
        var response = await world.Client.PostAsJsonAsync("/api/OrderExport/export-with-filter", new { CustomerIds = new[] { world.CustomerId } });
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        // Both conditions are asserted together: HTTP 400 and a body whose Result is Fail.
        Assert.Equal((HttpStatusCode.BadRequest, (int)Result.Fail), (response.StatusCode, (int)body["Result"]!));
    }

    [Fact]
    public async Task Option_lists_name_each_value_once()
    {
        var world = await OrderWorld.CreateAsync(host, "1003");
        // The payment methods come back as a bare array of Value/name items.
        var methods = (await world.Get("/api/Order/PaymentMethods")).Select(m => (int)m["Value"]!).ToList();
        // Equal counts before and after Distinct mean no value is listed twice.
        Assert.Equal(methods.Distinct().Count(), methods.Count);
        // Distinct on the enum values counts each numeric value once even if two names share it.
        // That count must match the listed methods exactly.
        Assert.Equal(Enum.GetValues<OrderFinEnum.PayFeeType>().Distinct().Count(), methods.Count);
        var filter = await world.Post("/api/Order/PrepareOrderListFilter", new { });
        var statuses = filter["StatusOptions"]!.Select(o => (int)o["Id"]!).ToList();
        Assert.Equal(statuses.Distinct().Count(), statuses.Count);
        // The New status must appear under this exact label.
        Assert.Equal("Mới tạo", (string?)filter["StatusOptions"]!.Single(o => (int)o["Id"]! == (int)OrderStatus.New)["Name"]);
    }

    /// <summary>A program saved again with the ids of its conditions keeps the edit, and only the new set.</summary>
    [Fact]
    public async Task A_promotion_program_is_edited_with_its_conditions()
    {
        var world = await OrderWorld.CreateAsync(host, "1004");
        // Id 0 means create, and the condition's Id 0 means a new condition.
        var program = new
        {
            Id = 0, Code = "EDIT1004", Name = "Giảm 5%", PromotionType = PromotionType.PercentageDiscount, DiscountValue = 5m,
            StartAt = DateTimeOffset.Now.AddDays(-1), EndAt = DateTimeOffset.Now.AddDays(30), Status = PromotionStatus.Draft,
            Conditions = new[] { new { Id = 0, ConditionType = 1, Operator = 1, ValueJson = "100000", Description = "Từ 100k" } },
        };
        Assert.Equal(1, (int)(await world.Post("/api/PromotionProgram/CreateOrUpdate", program))["Result"]!);
        var id = (int)(await world.Post("/api/PromotionProgram/Search", OrderWorld.Page(new { })))["Items"]!.Single(p => (string?)p["Code"] == "EDIT1004")["Id"]!;
        var saved = await world.Get($"/api/PromotionProgram/{id}");
        // The saved condition's id is read back so the edit can refer to it.
        var conditionId = (int)saved["Conditions"]![0]!["Id"]!;

        // The second save sends the program's id and the condition's id, changing the name, the
        // discount and the condition's value.
        var edited = await world.Post("/api/PromotionProgram/CreateOrUpdate", new
        {
            Id = id, program.Code, Name = "Giảm 7%", program.PromotionType, DiscountValue = 7m, program.StartAt, program.EndAt, program.Status,
            Conditions = new[] { new { Id = conditionId, ConditionType = 1, Operator = 1, ValueJson = "200000", Description = "Từ 200k" } },
        });
        Assert.True((int)edited["Result"]! == 1, edited.ToString());
        var reread = await world.Get($"/api/PromotionProgram/{id}");
        Assert.Equal("Giảm 7%", (string?)reread["Name"]);
        // Assert.Single proves the edit replaced the condition and did not add a second one. Its
        // value must be the new "200000".
        Assert.Equal("200000", (string?)Assert.Single(reread["Conditions"]!)["ValueJson"]);
    }

    /// <summary>
    /// An automatic program discounts a new order's carriage and records the use; cancelling the
    /// order gives the use back. The program's background jobs run in the program.
    /// </summary>
    [Fact]
    public async Task An_automatic_promotion_discounts_a_new_order_until_it_is_cancelled()
    {
        // Checks that the background service for promotions is registered as a hosted service in
        // the running program.
        Assert.Contains(host.Services.GetServices<IHostedService>(), s => s is PromotionBackgroundService);
        var world = await OrderWorld.CreateAsync(host, "1005");
        // AppliesAutomatically with an Active status and a window that includes now, so the
        // program applies to orders created during this test.
        Assert.Equal(1, (int)(await world.Post("/api/PromotionProgram/CreateOrUpdate", new
        {
            Code = "AUTO1005", Name = "Tự động 10%", PromotionType = PromotionType.PercentageDiscount, DiscountValue = 10m,
            StartAt = DateTimeOffset.Now.AddDays(-1), EndAt = DateTimeOffset.Now.AddDays(1), Status = PromotionStatus.Active,
            AppliesAutomatically = true,
        }))["Result"]!);
        var programId = (int)(await world.Post("/api/PromotionProgram/Search", OrderWorld.Page(new { })))["Items"]!.Single(p => (string?)p["Code"] == "AUTO1005")["Id"]!;
        // The finally block ends the program even if an assertion fails, so it does not keep
        // discounting orders that other tests create on the shared host.
        try
        {
            var orderId = await world.CreateOrderAsync("auto-promotion");
            // The asserted 3,000 is what 10% gives on a carriage of 30,000.
            Assert.Equal(3_000m, (decimal)(await OrderAsync(world, orderId))["OrderFin"]!["Discount"]!);
            var logs = await world.Post($"/api/PromotionProgram/UsageLogs?promotionProgramId={programId}", OrderWorld.Page(new { }));
            // The use is logged against this order with Success status.
            var log = logs["Items"]!.Single(l => (int)l["OrderId"]! == orderId);
            Assert.Equal((int)PromotionUsageStatus.Success, (int)log["UsageStatus"]!);

            Assert.Equal(1, (int)(await world.Put("/api/Order/Cancel", new { Id = orderId }))["Result"]!);
            logs = await world.Post($"/api/PromotionProgram/UsageLogs?promotionProgramId={programId}", OrderWorld.Page(new { }));
            // After the cancel, the same log entry turns Reversed instead of being deleted.
            Assert.Equal((int)PromotionUsageStatus.Reversed, (int)logs["Items"]!.Single(l => (int)l["OrderId"]! == orderId)["UsageStatus"]!);
            var program = (await world.Post("/api/PromotionProgram/Search", OrderWorld.Page(new { })))["Items"]!.Single(p => (int)p["Id"]! == programId);
            // The returned use brings the program's UsageCount back to 0.
            Assert.Equal(0, (int)program["UsageCount"]!);
        }
        finally
        {
            await world.Post("/api/PromotionProgram/ChangeStatus", new { Id = programId, Status = PromotionStatus.Ended });
        }
    }

    [Fact]
    public async Task A_manual_ticket_keeps_its_business_date()
    {
        var world = await OrderWorld.CreateAsync(host, "1006");
        // A fixed business date that is not the creation day, so the read-back shows the date was
        // taken from the request.
        var created = await world.Post("/api/RewardPenalty/Manual", new { UserId = world.DriverId, TicketType = 2, Amount = 50_000m, Reason = "Trễ ca", BusinessDate = new DateTime(2026, 11, 3) });
        Assert.Equal(1, (int)created["Result"]!);
        // The world's driver has only this one ticket, so Single finds it by the user id.
        var ticket = (await world.Post("/api/RewardPenalty/Search", OrderWorld.Page(new { }))) ["Items"]!.Single(t => (int)t["UserId"]! == world.DriverId);
        Assert.Equal(new DateTime(2026, 11, 3), ((DateTime)ticket["BusinessDate"]!).Date);
        Assert.Equal(50_000m, (decimal)ticket["Amount"]!);
    }

    /// <summary>An order's address, fees and packages read back as it was made.</summary>
    [Fact]
    public async Task An_order_s_address_fees_and_packages_read_back()
    {
        var world = await OrderWorld.CreateAsync(host, "1007");
        var orderId = await world.CreateOrderAsync("parts");
        // Tracking is read by the order's public code and returns the addresses with their types
        // and ids.
        var detail = await world.Get("/api/Order/Tracking?code=" + (string)(await OrderAsync(world, orderId))["Code"]!);
        var addressId = (int)detail["Addresses"]!.Single(a => (int)a["AddressType"]! == (int)AddressType.Destination)["Id"]!;
        // The destination address must keep the world's WardB.
        Assert.Equal(world.WardB, (int)(await world.Get($"/api/OrderAddress/GetById?id={addressId}"))["WardId"]!);
        // OrderFin is looked up by the order id, so the fee is checked through a second endpoint.
        Assert.Equal(OrderWorld.Fee, (decimal)(await world.Get($"/api/OrderFin/GetById?id={orderId}"))["Fee"]!);
        // The order has one package, named "Hộp" by the world's order.
        var packages = await world.Get($"/api/OrderPackage/GetByOrderId?id={orderId}");
        Assert.Equal("Hộp", (string?)packages["Packages"]!.Single()["Name"]);
    }

    /// <summary>
    /// A package re-weighed on an order re-prices it by its new charge weight; a short map link
    /// resolves, through the maps service, to the point of its full link.
    /// </summary>
    [Fact]
    public async Task A_reweighed_package_keeps_its_charge_weight_and_a_short_map_link_resolves()
    {
        var world = await OrderWorld.CreateAsync(host, "1052");
        var orderId = await world.CreateOrderAsync("reweigh");
        // The single package's id is needed because Update refers to the packages by id.
        var packageId = (int)(await world.Get($"/api/OrderPackage/GetByOrderId?id={orderId}"))["Packages"]!.Single()["Id"]!;
        // Weight is sent as 5 and the charge weight reads back as 5_000, matching the 2 kg to
        // 2_000 scale seen on the new order.
        var updated = await world.Put("/api/OrderPackage/Update", new { OrderId = orderId, Packages = new[] { new { Id = packageId, Name = "Hộp", Weight = 5, Quantity = 1 } } });
        Assert.True((int)updated["Result"]! == 1, updated.ToString());
        Assert.Equal(5_000, (int)(await OrderAsync(world, orderId))["OrderFin"]!["ChargeWeight"]!);

        // The short link's path segment is the key GoogleMaps.Point is given below, so the
        // expected point and the resolved point come from the same key.
        var link = await world.Post("/api/OrderAddress/ResolveMapLink", new { Url = "https://maps.app.goo.gl/Pin1052" });
        Assert.Equal(GoogleMaps.Point("Pin1052"), ((double)link["Lat"]!, (double)link["Long"]!));
    }

    /// <summary>A package re-weighed after the order's transfer fee was collected leaves the order's charge as collected.</summary>
    [Fact]
    public async Task A_package_reweighed_after_its_transfer_fee_was_collected_keeps_the_charge()
    {
        var world = await OrderWorld.CreateAsync(host, "1852");
        // Transfer payment, so the fee is settled through a customer slip rather than by a
        // courier.
        var orderId = await world.CreateOrderAsync("transfer-reweigh", payFeeType: (int)OrderFinEnum.PayFeeType.Transfer);
        // The slip is created from form fields for this one order and then completed, which
        // collects the fee before the re-weigh.
        var slip = await world.PostForm("/api/CustomerReconciliationSlip/Create", new() { ["CustomerId"] = world.CustomerId.ToString(), ["OrderIds"] = orderId.ToString() });
        await world.Post("/api/CustomerReconciliationSlip/Complete", new { Id = (int)slip["Id"]! });
        var packageId = (int)(await world.Get($"/api/OrderPackage/GetByOrderId?id={orderId}"))["Packages"]!.Single()["Id"]!;
        await world.Put("/api/OrderPackage/Update", new { OrderId = orderId, Packages = new[] { new { Id = packageId, Name = "Hộp", Weight = 5, Quantity = 1 } } });
        // Although the package is now 5 kg, the charge weight stays at the 2_000 it was collected
        // on.
        Assert.Equal(2_000, (int)(await OrderAsync(world, orderId))["OrderFin"]!["ChargeWeight"]!);
    }

    /// <summary>A fail reason made on the back office is offered by the driver app.</summary>
    [Fact]
    public async Task A_fail_reason_is_offered_to_the_driver_app()
    {
        var world = await OrderWorld.CreateAsync(host, "1008");
        // Type 2 is used both here and in the driver app query, so the reason must be offered for
        // that type.
        Assert.Equal(1, (int)(await world.Post("/api/OrderFailReason/CreateOrUpdate", new { Name = "Khách hẹn lại 1008", Type = 2, IsActive = true, SortOrder = 1 }))["Result"]!);
        Assert.Contains((await world.Post("/api/OrderFailReason/Search", OrderWorld.Page(new { })))["Items"]!, r => (string?)r["Name"] == "Khách hẹn lại 1008");
        Assert.Contains(await world.Get("/api/DriverOrderOps/GetFailReasons?type=2"), r => (string?)r["Name"] == "Khách hẹn lại 1008");
    }

    /// <summary>Codes generated for a program, its reward rules (a deleted one leaves) and a customer's wallet credit, logged with its time.</summary>
    [Fact]
    public async Task Promotion_codes_reward_rules_and_wallets_keep_what_was_given()
    {
        var world = await OrderWorld.CreateAsync(host, "1009");
        await world.Post("/api/PromotionProgram/CreateOrUpdate", new
        {
            Code = "CODES1009", Name = "Mã giảm", PromotionType = PromotionType.FixedDiscount, DiscountValue = 5_000m,
            StartAt = DateTimeOffset.Now.AddDays(-1), EndAt = DateTimeOffset.Now.AddDays(30), Status = PromotionStatus.Active,
        });
        var programId = (int)(await world.Post("/api/PromotionProgram/Search", OrderWorld.Page(new { })))["Items"]!.Single(p => (string?)p["Code"] == "CODES1009")["Id"]!;

        // Three codes with the K1009 prefix. Only codes with that prefix are counted, so the
        // assertion does not depend on what else the search returns.
        await world.Post("/api/PromotionCode/GenerateCodes", new { PromotionProgramId = programId, Prefix = "K1009", Quantity = 3, CodeLength = 6, UsageLimitPerCode = 1 });
        var codes = (await world.Post("/api/PromotionCode/Search", OrderWorld.Page(new { PromotionProgramId = programId })))["Items"]!;
        Assert.Equal(3, codes.Count(c => ((string?)c["Code"])!.StartsWith("K1009")));

        await world.Post("/api/PromotionRewardRule/CreateOrUpdate", new { PromotionProgramId = programId, MinOrders = 10, MaxOrders = 50, RewardType = 1, RewardPercent = 2m });
        // The program must have exactly one rule after the create.
        var rule = Assert.Single(await world.Get($"/api/PromotionRewardRule/ByProgram/{programId}"));
        Assert.Equal(10, (int)rule["MinOrders"]!);
        // A deleted rule leaves the program's tiers.
        Assert.Equal(1, (int)(await ReadDeleteAsync(world, $"/api/PromotionRewardRule/{(int)rule["Id"]!}"))["Result"]!);
        Assert.Empty(await world.Get($"/api/PromotionRewardRule/ByProgram/{programId}"));

        // The manual credit creates or fills the customer's wallet, which must then show a balance
        // of exactly 70,000.
        await world.Post("/api/PromotionWallet/ManualCredit", new { world.CustomerId, Amount = 70_000m, Reason = "Thưởng" });
        var wallet = await world.Get($"/api/PromotionWallet/ByCustomer/{world.CustomerId}");
        Assert.Equal(70_000m, (decimal)wallet["Balance"]!);
        // The wallet search finds the customer by its id passed as the search text, and names the
        // customer.
        Assert.Equal("Khách 1009", (string?)(await world.Post("/api/PromotionWallet/Search", OrderWorld.Page(new { search = world.CustomerId.ToString() })))["Items"]!.Single()["CustomerName"]);
        // The credit is logged with its time.
        var log = (await world.Post($"/api/PromotionWallet/Logs?walletId={(int)wallet["Id"]!}", OrderWorld.Page(new { })))["Items"]!.Single();
        // CreatedTime is nullable, so a missing time yields null and fails the comparison with
        // today.
        Assert.Equal(DateTime.Today, ((DateTime?)log["CreatedTime"])?.Date);
    }

    /// <summary>A user who is not the Founder cannot credit a customer's promotion wallet by hand.</summary>
    [Fact]
    public async Task A_manual_wallet_credit_is_refused_to_a_user_who_is_not_the_founder()
    {
        var world = await OrderWorld.CreateAsync(host, "1017");
        // The driver signs in with his own client. The world's client is the boss's and would be
        // allowed.
        var driver = await HostedFounder.SignInAsync(host, world.DriverName, OrderWorld.Password);
        var credit = await driver.PostAsJsonAsync("/api/PromotionWallet/ManualCredit", new { world.CustomerId, Amount = 70_000m, Reason = "Tự nạp" });
        Assert.Equal(HttpStatusCode.Forbidden, credit.StatusCode);
        // After the refused credit no wallet exists, so ByCustomer returns JSON null.
        Assert.Equal(JTokenType.Null, (await world.Get($"/api/PromotionWallet/ByCustomer/{world.CustomerId}")).Type);
    }

    /// <summary>
    /// A driver made by RegisterStaff with no email signs in to the driver app; a check-in with its odometer is
    /// listed among one's own attendances.
    /// </summary>
    [Fact]
    public async Task A_driver_signs_in_and_a_check_in_is_listed()
    {
        var world = await OrderWorld.CreateAsync(host, "1010");
        // The login goes through the driver app endpoint with a device id, using the user name
        // RegisterStaff gave the driver.
        var login = await world.Post("/api/DriverProfile/Login", new { UserName = world.DriverName, Password = OrderWorld.Password, DeviceId = "app" });
        Assert.False(string.IsNullOrEmpty((string?)login["Token"]), login.ToString());
        // The check-in is posted by the world's client. The listing below is of that client's own
        // attendances.
        var punch = await world.PostForm("/api/DriverProfile/Attendance", new() { ["Odo"] = "12345" });
        Assert.True((int)punch["Result"]! == 1, punch.ToString());
        Assert.Contains((await world.Post("/api/DriverAttendance/SearchMyAttendance", OrderWorld.Page(new { })))["Items"]!, a => (int)a["CheckInOdo"]! == 12345);
    }

    /// <summary>Two drivers each pick up an order; one's payroll, even asked for the other's id, lists his own day alone.</summary>
    [Fact]
    public async Task A_drivers_payroll_lists_only_his_own_days()
    {
        // Two separate worlds, each with its own boss acting as courier. Each one picks up one
        // order in the loop.
        var (mine, other) = (await OrderWorld.CreateAsync(host, "1454"), await OrderWorld.CreateAsync(host, "1455"));
        foreach (var world in new[] { mine, other })
        {
            var orderId = await world.CreateOrderAsync("payroll");
            await world.Post("/api/Deploy/AssignPickup", new { OrderIds = new[] { orderId }, UserId = world.BossId });
            await world.PostForm("/api/DriverOrderOps/Pickup", new() { ["Id"] = orderId.ToString() });
        }
        // The filter names the other world's courier on purpose.
        var filter = new { FromDate = DateTimeOffset.Now.AddDays(-1), ToDate = DateTimeOffset.Now, DriverIds = new[] { other.BossId } };
        var payroll = await mine.Post("/api/DriverProfile/Payroll", OrderWorld.Page(filter));
        // The result must contain exactly one row, (mine.BossId, 1). The other driver id in the
        // filter is not honoured, and only the caller's own pickup is counted.
        Assert.Equal([(mine.BossId, 1)], payroll["Items"]!.Select(i => ((int)i["DriverId"]!, (int)i["TotalCount"]!)));
    }

    /// <summary>An automatic penalty config, a premise and a premise scoring criterion are kept as given.</summary>
    [Fact]
    public async Task Penalty_configs_premises_and_their_criteria_are_kept()
    {
        var world = await OrderWorld.CreateAsync(host, "1011");
        // The config holds one penalty level from count 1 to 3. The search checks it through
        // MaxAmnestyPerCycle 2.
        var config = await world.Post("/api/AutoPenaltyConfig/CreateOrUpdate", new
        {
            IsEnabled = true, CutoffTimeNextDay = "10:00:00", ResetPolicy = ResetPolicy.Monthly, MaxAmnestyPerCycle = 2, ChangeReason = "Thiết lập",
            Levels = new[] { new { FromCount = 1, ToCount = 3, ActionType = 1, PenaltyAmount = 20_000m } },
        });
        Assert.True((int)config["Result"]! == 1, config.ToString());
        Assert.Contains((await world.Post("/api/AutoPenaltyConfig/Search", OrderWorld.Page(new { })))["Items"]!, c => (int)c["MaxAmnestyPerCycle"]! == 2);

        var premise = await world.PostForm("/api/Premise/CreateOrUpdate", new()
        {
            ["AgencyId"] = world.AgencyId.ToString(), ["Code"] = "MB1011", ["CityId"] = "1", ["DistrictId"] = "1", ["WardId"] = world.WardA.ToString(), ["AddressDetail"] = "12 Phố",
        });
        Assert.True((int)premise["Result"]! == 1, premise.ToString());
        Assert.Contains((await world.Post("/api/Premise/Search", OrderWorld.Page(new { })))["Items"]!, p => (string?)p["Code"] == "MB1011");

        // A criterion with one option. GetAllActiveCriteria must include it because it is active.
        var criteria = await world.Post("/api/PremiseScoring/CreateOrUpdateCriteria", new { Name = "Mặt tiền 1011", CriteriaType = 0, IsActive = true, Options = new[] { new { Label = "Rộng", Score = 5 } } });
        Assert.True((int)criteria["Result"]! == 1, criteria.ToString());
        Assert.Contains(await world.Get("/api/PremiseScoring/GetAllActiveCriteria"), c => (string?)c["Name"] == "Mặt tiền 1011");
    }

    /// <summary>
    /// The operation screen leads an order assigned for pickup through pickup, the delivery hand-out
    /// and delivery; its person in charge then holds the carriage he collected at pickup and the COD
    /// collected at delivery, which the COD debt report counts as owed to the customer.
    /// </summary>
    [Fact]
    public async Task The_operation_screen_picks_up_and_delivers_and_the_courier_holds_the_money()
    {
        var world = await OrderWorld.CreateAsync(host, "1012");
        // The COD amount of 200,000 is what the finance reads below must report back.
        var orderId = await world.CreateOrderAsync("operation", cod: 200_000m);
        await world.Post("/api/Deploy/AssignPickup", new { OrderIds = new[] { orderId }, UserId = world.BossId });
        // Pickup and delivery here go through the operation screen's own actions, not the driver
        // app.
        var pickup = await world.PostForm("/api/Operation/Pickup", new() { ["Id"] = orderId.ToString() });
        Assert.True((int)pickup["Result"]! == 1, pickup.ToString());
        await world.Post($"/api/Deploy/Assign?deployType={(int)DeployType.Delivery}", new { OrderIds = new[] { orderId }, UserId = world.BossId });
        var delivery = await world.PostForm("/api/Operation/Delivery", new() { ["Id"] = orderId.ToString() });
        Assert.True((int)delivery["Result"]! == 1, delivery.ToString());
        var ops = (await OrderAsync(world, orderId))["OrderOps"]!;
        Assert.Equal(((int)OrderStatus.Delivered, (int)OrderPhysicalStatus.SuccessDeliver), ((int)ops["Status"]!, (int)ops["PhysicalStatus"]!));

        // The courier holds two amounts: the carriage collected at pickup (OrderWorld.Fee) and the
        // 200,000 COD collected at delivery.
        var info = await world.Get("/api/DriverFinance/GetFinancialInfo");
        Assert.Equal((OrderWorld.Fee, 200_000m), ((decimal)info["TotalSourceFee"]!, (decimal)info["TotalCollectAmount"]!));
        var listed = (await world.Post("/api/DriverFinance/SearchFinancialOrders", OrderWorld.Page(new { })))["Items"]!.Single();
        // The order is listed once, with both kinds of cash joined in one string.
        Assert.Equal("SourceFee, COD", (string?)listed["CashierType"]);
        // The COD debt report finds the customer by name and counts the 200,000 as owed.
        var debt = await world.Post("/api/FinanceReport/CodDebtByCustomer/Search", OrderWorld.Page(new { Keyword = "Khách 1012" }));
        Assert.Equal(200_000m, (decimal)debt["Items"]!.Single()["TotalCollectAmount"]!);
    }

    /// <summary>
    /// A fee the receiver pays, collected by the courier at delivery, and a fee the sender pays (the
    /// default type), collected at pickup, grow the cash flow's fee line and its fee detail alike.
    /// </summary>
    [Fact]
    public async Task A_fee_collected_at_delivery_is_in_the_cash_flow_and_its_fee_detail()
    {
        var world = await OrderWorld.CreateAsync(host, "1014");
        // One window for both reads, so the before and after totals cover the same days.
        var (from, to) = (DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now);
        // The totals are taken before the orders because other tests add fees in the same window.
        // Only the changes are compared.
        var before = await FeesAsync(world, from, to);
        // The receiver pays this fee, so it is collected at delivery and the order is taken all
        // the way to delivered.
        var orderId = await world.CreateOrderAsync("fee-inflow", payFeeType: (int)OrderFinEnum.PayFeeType.Receiver);
        await world.Post("/api/Deploy/AssignPickup", new { OrderIds = new[] { orderId }, UserId = world.BossId });
        await world.PostForm("/api/DriverOrderOps/Pickup", new() { ["Id"] = orderId.ToString() });
        await world.Post($"/api/Deploy/Assign?deployType={(int)DeployType.Delivery}", new { OrderIds = new[] { orderId }, UserId = world.BossId });
        Assert.Equal(1, (int)(await world.PostForm("/api/DriverOrderOps/Delivery", new() { ["Id"] = orderId.ToString() }))["Result"]!);
        // The default pay type is the sender's, so picking up this second order collects its fee.
        var senderPays = await world.CreateOrderAsync("fee-inflow-sender");
        await world.Post("/api/Deploy/AssignPickup", new { OrderIds = new[] { senderPays }, UserId = world.BossId });
        await world.PostForm("/api/DriverOrderOps/Pickup", new() { ["Id"] = senderPays.ToString() });
        var after = await FeesAsync(world, from, to);
        // Two fees were collected, so each total must grow by exactly 2 × Fee.
        Assert.Equal((2 * OrderWorld.Fee, 2 * OrderWorld.Fee), (after.Line - before.Line, after.Detail - before.Detail));
    }

    /// <summary>
    /// A fee paid by transfer (PayFeeType 3), collected through a customer slip, moves the cash
    /// flow's fee line as it moves its fee detail, which lists no line for that type.
    /// </summary>
    [Fact]
    public async Task A_fee_paid_by_transfer_through_a_slip_moves_the_fee_line_as_its_fee_detail()
    {
        var world = await OrderWorld.CreateAsync(host, "1015");
        var (from, to) = (DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now);
        // As above, a before reading so that only this order's slip is measured.
        var before = await FeesAsync(world, from, to);
        var orderId = await world.CreateOrderAsync("fee-transfer", payFeeType: (int)OrderFinEnum.PayFeeType.Transfer);
        var slip = await world.PostForm("/api/CustomerReconciliationSlip/Create", new() { ["CustomerId"] = world.CustomerId.ToString(), ["OrderIds"] = orderId.ToString() });
        await world.Post("/api/CustomerReconciliationSlip/Complete", new { Id = (int)slip["Id"]! });
        var after = await FeesAsync(world, from, to);
        // No amount is asserted: the test only requires that the fee line and the fee detail moved
        // by the same amount.
        Assert.Equal(after.Detail - before.Detail, after.Line - before.Line);
    }

    /// <summary>
    /// A failed delivery handed in at the warehouse is set to return, listed and assigned for the
    /// return delivery, in the courier's active "return" group; his failed return and then his return
    /// complete it, and it leaves that group: his dashboard counts the taken return once, as returned.
    /// </summary>
    [Fact]
    public async Task A_failed_delivery_goes_back_through_the_return_screens()
    {
        var world = await OrderWorld.CreateAsync(host, "1013");
        var orderId = await world.CreateOrderAsync("return");
        var id = new[] { orderId };
        await world.Post("/api/Deploy/AssignPickup", new { OrderIds = id, UserId = world.BossId });
        await world.PostForm("/api/DriverOrderOps/Pickup", new() { ["Id"] = orderId.ToString() });
        await world.Post($"/api/Deploy/Assign?deployType={(int)DeployType.Delivery}", new { OrderIds = id, UserId = world.BossId });
        // A failed delivery with a reason, followed by the hand-in at the warehouse, is what makes
        // the order eligible to be set to return.
        Assert.Equal(1, (int)(await world.PostForm("/api/DriverOrderOps/DeliveryFail", new() { ["Id"] = orderId.ToString(), ["Reason"] = "vắng nhà" }))["Result"]!);
        Assert.Equal(1, (int)(await world.Post("/api/Warehouse/Inbound", new { OrderIds = id }))["Result"]!);

        // SetOrderReturn takes the bare array of order ids.
        var setReturn = await world.Post("/api/Deploy/SetOrderReturn", id);
        Assert.True((int)setReturn["Result"]! == 1, setReturn.ToString());
        var returns = await world.Post($"/api/Deploy/GetOrders?deployType={(int)DeployType.ReturnDelivery}", OrderWorld.Page(new { LocationId = 0 }));
        Assert.Contains(returns["Items"]!, o => (int)o["Id"]! == orderId);
        var assigned = await world.Post($"/api/Deploy/Assign?deployType={(int)DeployType.ReturnDelivery}", new { OrderIds = id, UserId = world.BossId });
        Assert.True((int)assigned["Result"]! == 1, assigned.ToString());
        // Checks whether the order is in the courier's active "return" group. It is called before
        // and after the return.
        async Task<bool> ListedAsync() => (await world.Post("/api/DriverOrder/SearchActiveOrders", OrderWorld.Page(new { Group = "return" })))["Items"]!.Any(o => (int)o["Id"]! == orderId);
        Assert.True(await ListedAsync());

        // A failed return attempt comes first and must be accepted. It does not end the return.
        Assert.Equal(1, (int)(await world.PostForm("/api/DriverOrderOps/ReturnFail", new() { ["Id"] = orderId.ToString(), ["Reason"] = "đóng cửa" }))["Result"]!);
        var returned = await world.PostForm("/api/DriverOrderOps/Return", new() { ["Id"] = orderId.ToString() });
        Assert.True((int)returned["Result"]! == 1, returned.ToString());
        var ops = (await OrderAsync(world, orderId))["OrderOps"]!;
        // After the completed return both statuses read Returning.
        Assert.Equal(((int)OrderStatus.Returning, (int)OrderPhysicalStatus.Returning), ((int)ops["Status"]!, (int)ops["PhysicalStatus"]!));
        var dashboard = await world.Get("/api/DriverDashboard/GetDashboard");
        // The dashboard counts the return once in total, zero still returning and one returned:
        // (1, 0, 1).
        Assert.Equal((1, 0, 1), ((int)dashboard["TotalReturnOrders"]!, (int)dashboard["ReturningOrders"]!, (int)dashboard["ReturnedOrders"]!));
        Assert.False(await ListedAsync());
    }

    /// <summary>
    /// Sends a DELETE with the world's client and parses the body as JSON. EnsureSuccessStatusCode
    /// throws on a non-success status, so the test fails before the body is parsed.
    /// </summary>
    private static async Task<JToken> ReadDeleteAsync(OrderWorld world, string url)
        => JToken.Parse(await (await world.Client.DeleteAsync(url)).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
}

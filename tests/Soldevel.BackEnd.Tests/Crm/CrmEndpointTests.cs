/*
 * Drives the CRM endpoints through the hosted program with an HttpClient. Each test logs in under
 * a user name of its own, creates what it needs through the API, then reads it back and checks the
 * JSON. Complaints and manager change requests are the exception: they are written straight into
 * LadaDbContext. LogInAsync, ReadAsync and Search come from HostedFounder through the static
 * using. All tests share one ProgramHost and its database, so each test uses names, phone numbers
 * and call ids that no other test uses.
 */
using System.Net.Http.Json;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Tests.Startup;
using static Soldevel.BackEnd.Tests.Startup.HostedFounder;

namespace Soldevel.BackEnd.Tests.Crm;

/// <summary>The CRM screens through the real program: a customer and what hangs on it, calls and leads.</summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class CrmEndpointTests(ProgramHost host) : IClassFixture<ProgramHost>
{
    /// <summary>
    /// Creates a customer through CreateOrUpdate and returns the Id from the answer, so later calls
    /// can hang data on that customer.
    /// </summary>
    private static async Task<int> CustomerAsync(HttpClient client, string name, string phone)
    {
        var created = await ReadAsync(await client.PostAsJsonAsync("/api/Customer/CreateOrUpdate", new { FullName = name, PhoneNumber = phone, Address = "Hà Nội" }));
        // Result must be 1; the whole answer is given as the failure message, so a refused
        // creation shows why here instead of at a later lookup.
        Assert.True((int)created["Result"]! == 1, created.ToString());
        return (int)created["Id"]!;
    }

    [Fact]
    public async Task A_customer_gets_a_delivery_address_vat_info_and_bank_account()
    {
        // Only the client is kept; the second item of the login tuple is a user id, which the
        // complaint test uses.
        var (client, _) = await LogInAsync(host, "crm.customer");
        var customerId = await CustomerAsync(client, "Công ty Minh An", "0905556667");
        // The keyword is part of this customer's own name, so exactly one row matches even with
        // other tests' customers in the database.
        var listed = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/Customer/Search", Search(new { Keyword = "Minh An" }))))["Items"]!);
        Assert.Equal("0905556667", (string?)listed["PhoneNumber"]);

        // The answer is the address result itself, not a result object wrapped around it.
        var address = await ReadAsync(await client.PostAsJsonAsync("/api/CustomerAddress/CreateDestAddress", new
        { CustomerId = customerId, Address = "12 Lý Thường Kiệt", ContactName = "Chị Hoa", ContactPhoneNumber = "0904000111" }));
        // Having no Value member and a Result of 1 shows the body is the address result itself;
        // its Id is then used to read the address back.
        Assert.Null(address["Value"]);
        Assert.Equal(1, (int)address["Result"]!);
        var saved = await ReadAsync(await client.GetAsync($"/api/CustomerAddress/GetById?id={address["Id"]}"));
        Assert.Equal("12 Lý Thường Kiệt", (string?)saved["Address"]);
        Assert.Equal(2, (int)saved["AddressType"]!);

        await ReadAsync(await client.PostAsJsonAsync("/api/VatInfo/CreateOrUpdate", new
        { CustomerId = customerId, CompanyName = "Công ty TNHH Minh An", TaxCode = "0101234567", Address = "Hà Nội", InvoiceEmail = "ketoan@minhan.vn", IsDefault = true }));
        // The VAT info was sent with IsDefault true, so the default lookup for this customer finds
        // it.
        Assert.Equal("0101234567", (string?)(await ReadAsync(await client.GetAsync($"/api/VatInfo/GetDefaultByCustomerId?customerId={customerId}")))["TaxCode"]);
        var vat = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/VatInfo/Search", Search(new { CustomerId = customerId }))))["Items"]!);
        // The list row carries the customer's FullName as CustomerName, not the CompanyName stored
        // on the VAT info.
        Assert.Equal("Công ty Minh An", (string?)vat["CustomerName"]);

        await ReadAsync(await client.PostAsJsonAsync("/api/CustomerBankAccount/CreateOrUpdate", new
        { CustomerId = customerId, AccountNumber = "1903555777", AccountHolderName = "CONG TY MINH AN", BankCode = "TCB", BankName = "Techcombank" }));
        // GetByCustomerId answers with a bare array, so Assert.Single runs on the whole body.
        var account = Assert.Single(await ReadAsync(await client.GetAsync($"/api/CustomerBankAccount/GetByCustomerId/{customerId}")));
        Assert.Equal("1903555777", (string?)account["AccountNumber"]);
    }

    [Fact]
    public async Task Calls_by_phone_number_are_only_those_of_the_number()
    {
        var (client, _) = await LogInAsync(host, "crm.calls");
        // Two calls from different numbers; only c-1 comes from the number queried below.
        foreach (var (call, from) in new[] { ("c-1", "0901111222"), ("c-2", "0903333444") })
            await ReadAsync(await client.PostAsJsonAsync("/api/CallLog/Create", new
            { CallID = call, HistoryID = "h" + call, FromNo = from, ToNo = "19001000", FromDN = "10000", TimeStart = "2026-12-10T09:00:00" }));

        var calls = (await ReadAsync(await client.GetAsync("/api/CallLog/GetByPhoneNumber/0901111222")))["Items"]!;
        // Only c-1 comes back, so the lookup matches the caller's number exactly and does not
        // return every call.
        Assert.Equal(["c-1"], calls.Select(c => (string?)c["CallID"]));
    }

    [Fact]
    public async Task Call_statistics_count_only_the_calls_begun_in_the_period()
    {
        var (client, _) = await LogInAsync(host, "crm.callstats");
        // s-1 starts on the queried day and lasts two and a half minutes; s-2 starts the next day.
        foreach (var (call, start, duration) in new[] { ("s-1", "2024-03-05T09:00:00", "00:02:30"), ("s-2", "2024-03-06T09:00:00", "00:01:00") })
            await ReadAsync(await client.PostAsJsonAsync("/api/CallLog/Create", new
            { CallID = call, HistoryID = "h" + call, FromNo = "0907777888", ToNo = "19001000", FromDN = "10000", TimeStart = start, Duration = duration }));

        // startDate and endDate are the same day, so the period is that single day.
        var stats = await ReadAsync(await client.GetAsync("/api/CallLog/Statistics?startDate=2024-03-05&endDate=2024-03-05"));
        // Only s-1 counts, giving one call, and its 00:02:30 coming back as 2.5 shows
        // TotalDuration is reported in minutes.
        Assert.Equal((1, 2.5), ((int)stats["TotalCalls"]!, (double)stats["TotalDuration"]!));
    }

    [Fact]
    public async Task An_unknown_call_log_id_is_not_found_to_read_or_to_update_its_lead_status()
    {
        var (client, _) = await LogInAsync(host, "crm.callmissing");
        // 999999 is an id these tests never create; both the read and the lead status update
        // answer 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync("/api/CallLog/GetById/999999")).StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.PutAsJsonAsync("/api/CallLog/UpdateLeadStatus/999999", new { LeadStatus = 2, StatusContent = "Đã gọi lại" })).StatusCode);
    }

    [Fact]
    public async Task A_lead_is_listed_with_its_message()
    {
        var (client, _) = await LogInAsync(host, "crm.lead");
        await ReadAsync(await client.PostAsJsonAsync("/api/Lead/CreateOrUpdate", new
        { FullName = "Anh Tuấn", PhoneNumber = "0987654321", Message = "Báo giá chuyển hàng đi Đà Nẵng", SourcePath = "/bang-gia" }));
        // The phone number alone, given as Keyword, finds the lead.
        var lead = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/Lead/Search", Search(new { Keyword = "0987654321" }))))["Items"]!);
        Assert.Equal("Báo giá chuyển hàng đi Đà Nẵng", (string?)lead["Message"]);
    }

    [Fact]
    public async Task A_complaint_is_taken_up_and_a_manager_change_is_approved()
    {
        var (client, _) = await LogInAsync(host, "crm.care");
        // This second login is only for its user id, which becomes the new manager.
        var (_, newManagerId) = await LogInAsync(host, "crm.care2");
        var customerId = await CustomerAsync(client, "Cửa hàng Hoa Mai", "0906667778");
        // Both rows are added in their starting states, Open and Pending, because no call here
        // creates them.
        var complaint = new CustomerComplaint { Code = "KN-0001", CustomerId = customerId, Content = "Giao chậm", Status = ComplaintStatus.Open };
        var change = new CustomerManagerChangeRequest { CustomerId = customerId, CurrentManagerId = 1, Reason = "Đổi khu vực", Status = ManagerChangeRequestStatus.Pending };
        // The scope is disposed right after saving; SaveChangesAsync fills Id on both objects, and
        // the requests below use those ids.
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            context.AddRange(complaint, change);
            await context.SaveChangesAsync();
        }

        // new { complaint.Id } sends a body whose only member is Id.
        await ReadAsync(await client.PutAsJsonAsync("/api/CustomerComplaint/StartProcessing", new { complaint.Id }));
        Assert.Equal((int)ComplaintStatus.Processing, (int)(await ReadAsync(await client.GetAsync($"/api/CustomerComplaint/GetById?id={complaint.Id}")))["Status"]!);

        await ReadAsync(await client.PutAsJsonAsync("/api/ManagerChangeRequest/Approve", new { change.Id, NewManagerId = newManagerId }));
        // After approval, the customer's ManagerId is the id sent as NewManagerId.
        Assert.Equal(newManagerId, (int)(await ReadAsync(await client.GetAsync($"/api/Customer/GetById?id={customerId}")))["ManagerId"]!);
    }
}

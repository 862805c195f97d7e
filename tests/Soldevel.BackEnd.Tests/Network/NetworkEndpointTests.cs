using System.Net;
using System.Text;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.Network;

/// <summary>
/// The franchise network's screens through the real program: a Founder (the head-office approver),
/// an agency owner and a sale, each making their own input through the endpoints.
/// </summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class NetworkEndpointTests(ProgramHost host) : IClassFixture<ProgramHost>, IClassFixture<Soldevel.BackEnd.Tests.OutsideServices.OutsideServicesStandIn>
{
    private const string Password = "Network-Test-9x";

    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    private Task<HttpClient> LoginAsync(string userName) => HostedFounder.SignInAsync(host, userName, Password);

    private async Task<HttpClient> FounderAsync()
    {
        return (await HostedFounder.LogInAsync(host, "f" + Tag())).Client;
    }

    /// <summary>A staff user of the given agency holding the given roles.</summary>
    private async Task<(HttpClient Client, int UserId)> StaffAsync(int? agencyId, params string[] roles)
    {
        using var scope = host.Services.CreateScope();
        var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<Role>>();
        foreach (var role in roles)
            if (await roleManager.FindByNameAsync(role) == null)
                await roleManager.CreateAsync(new Role { Name = role });
        var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
        var name = "s" + Tag();
        var user = new User
        {
            UserName = name, FullName = "Nhân viên " + name, Email = $"{name}@example.com", EmailConfirmed = true,
            PhoneNumber = "08" + Random.Shared.Next(10_000_000, 99_999_999), UserType = UserType.Staff, AgencyId = agencyId,
            CreatedTime = DateTimeOffset.Now, UpdatedTime = DateTimeOffset.Now,
        };
        var created = await users.CreateAsync(user, Password);
        Assert.True(created.Succeeded, string.Join("; ", created.Errors.Select(e => e.Description)));
        await users.AddToRolesAsync(user, roles);
        return (await LoginAsync(name), user.Id);
    }

    /// <summary>An agency of the branch list, which another part's screens keep.</summary>
    private async Task<int> AgencyAsync(AgencyType type)
    {
        using var scope = host.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        var tag = Tag();
        var agency = new Agency { Name = "BC " + tag, Code = tag, AgencyType = type, Status = AgencyStatus.Active };
        context.Add(agency);
        await context.SaveChangesAsync();
        return agency.Id;
    }

    private static async Task<JToken> ReadAsync(HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode} {body[..Math.Min(600, body.Length)]}");
        return JToken.Parse(body);
    }

    private static async Task<JToken> PostAsync(HttpClient client, string url, object body, HttpStatusCode expected = HttpStatusCode.OK)
        => await ReadAsync(await client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")), expected);

    private static async Task<JToken> GetAsync(HttpClient client, string url) => await ReadAsync(await client.GetAsync(url));

    [Fact]
    public async Task Agency_profile_saves_the_service_area_and_capability_groups()
    {
        var founder = await FounderAsync();
        var agencyId = await AgencyAsync(AgencyType.Franchise);
        var created = await PostAsync(founder, "/api/AgencyProfile/CreateProfile", new { AgencyId = agencyId, DisplayName = "Cầu Giấy " + agencyId });
        var version = (int)created["Data"]!["VersionNo"]!;

        var saved = await PostAsync(founder, "/api/AgencyProfile/Update", new
        {
            AgencyId = agencyId, ExpectedVersion = version,
            Groups = new[] { AgencyFieldGroup.ServiceArea, AgencyFieldGroup.Capability },
            ServiceAreaNote = "Phục vụ Dịch Vọng, Mai Dịch", CapabilitiesJson = "{\"hangLanh\":true}",
        });
        Assert.Equal("Đã lưu.", (string?)saved["Message"]);

        var detail = (await GetAsync(founder, $"/api/AgencyProfile/Get/{agencyId}"))["Data"]!;
        Assert.Equal("Phục vụ Dịch Vọng, Mai Dịch", (string?)detail["ServiceAreaNote"]);
        Assert.Equal("{\"hangLanh\":true}", (string?)detail["CapabilitiesJson"]);
    }

    [Fact]
    public async Task Agency_media_detail_keeps_size_caption_and_real_photo()
    {
        var founder = await FounderAsync();
        var mediaRoot = Path.Combine(Path.GetTempPath(), "network-media-" + Tag());
        await PostAsync(founder, "/api/AppConfig/CreateOrUpdate", new { Key = "Media.RootPath", Value = mediaRoot });
        var agencyId = await AgencyAsync(AgencyType.Franchise);
        await PostAsync(founder, "/api/AgencyProfile/CreateProfile", new { AgencyId = agencyId, DisplayName = "Hà Đông " + agencyId });

        using var form = new MultipartFormDataContent
        {
            { new StringContent(agencyId.ToString()), "AgencyId" }, { new StringContent("1"), "Role" },
            { new StringContent("Mặt tiền"), "AltText" }, { new StringContent("Cửa hàng mặt phố"), "Caption" },
            { new StringContent("true"), "IsRealPhoto" }, { new ByteArrayContent(CoverPng), "File", "cover.png" },
        };
        await ReadAsync(await founder.PostAsync("/api/AgencyProfile/Media/Upload", form));

        var media = (await GetAsync(founder, $"/api/AgencyProfile/Get/{agencyId}"))["Data"]!["Media"]!.Single();
        Assert.Equal((5, 3), ((int)media["Width"]!, (int)media["Height"]!));
        Assert.Equal("Cửa hàng mặt phố", (string?)media["Caption"]);
        Assert.True((bool)media["IsRealPhoto"]!);
    }

    /// <summary>An agency owner proposes service area notes; the head office lists, approves one and rejects the other.</summary>
    [Fact]
    public async Task Agency_change_requests_are_listed_approved_and_rejected()
    {
        var founder = await FounderAsync();
        var agencyId = await AgencyAsync(AgencyType.Franchise);
        await PostAsync(founder, "/api/AgencyProfile/CreateProfile", new { AgencyId = agencyId, DisplayName = "Long Biên " + agencyId });
        var (owner, _) = await StaffAsync(agencyId, "AgencyProfile.ManageOwn");

        var first = await PostAsync(owner, "/api/AgencyProfile/ChangeRequest/Create", new
        {
            AgencyId = agencyId, FieldGroup = AgencyFieldGroup.Area, ServiceAreaNote = "Phục vụ Bồ Đề", RequestNote = "Mở rộng vùng",
        });
        var listed = await GetAsync(owner, $"/api/AgencyProfile/ChangeRequest/List?agencyId={agencyId}");
        Assert.Contains("Phục vụ Bồ Đề", listed.ToString());

        await PostAsync(founder, "/api/AgencyProfile/ChangeRequest/Approve", new { Id = (int)first["Data"]!["Id"]! });
        var detail = (await GetAsync(founder, $"/api/AgencyProfile/Get/{agencyId}"))["Data"]!;
        Assert.Equal("Phục vụ Bồ Đề", (string?)detail["ServiceAreaNote"]);

        var second = await PostAsync(owner, "/api/AgencyProfile/ChangeRequest/Create", new
        {
            AgencyId = agencyId, FieldGroup = AgencyFieldGroup.Area, ServiceAreaNote = "Phục vụ cả Gia Lâm",
        });
        var rejected = await PostAsync(founder, "/api/AgencyProfile/ChangeRequest/Reject", new { Id = (int)second["Data"]!["Id"]!, ReviewNote = "Chưa đủ xe" });
        Assert.Equal(AgencyChangeRequestStatus.Rejected, rejected["Data"]!["Status"]!.ToObject<AgencyChangeRequestStatus>());
    }

    [Fact]
    public async Task Franchise_admin_navigation_follows_the_roles()
    {
        var nav = await GetAsync(await FounderAsync(), "/api/FranchiseAdmin/nav-permissions");
        Assert.True((bool)nav["CanView"]!);
        var (staff, _) = await StaffAsync(null, "FranchisePortal.Manage", "FranchisePrice.Export");
        var staffNav = await GetAsync(staff, "/api/FranchiseAdmin/nav-permissions");
        Assert.Equal((true, true, false), ((bool)staffNav["CanView"]!, (bool)staffNav["Price"]!["CanExport"]!, (bool)staffNav["Price"]!["CanManage"]!));
    }

    /// <summary>The four seeded package tiers are there at start and a rename is saved.</summary>
    [Fact]
    public async Task Package_tiers_are_seeded_and_saved()
    {
        var founder = await FounderAsync();
        var list = await GetAsync(founder, "/api/FranchisePackageTier/list");
        var tiers = (JArray)list["Tiers"]!;
        Assert.Equal(4, tiers.Count);
        tiers[0]["Name"] = "Gói Khởi đầu " + Tag();
        await PostAsync(founder, "/api/FranchisePackageTier/update", new { Stamp = (string?)list["Stamp"], Tiers = tiers });
        Assert.Equal((string?)tiers[0]["Name"], (string?)(await GetAsync(founder, "/api/FranchisePackageTier/list"))["Tiers"]![0]!["Name"]);
    }

    /// <summary>The seeded business plan setting is there at start, an update is saved and a preview computes from it.</summary>
    [Fact]
    public async Task Business_plan_settings_are_seeded_saved_and_previewed()
    {
        var founder = await FounderAsync();
        var plan = await GetAsync(founder, "/api/FranchiseBusinessPlan/get");
        var setting = (JObject)plan["Setting"]!;
        var tiers = (JArray)plan["Tiers"]!;
        setting["DeliveryFee"] = 10_000;
        setting["WorkingDays"] = 25;
        tiers[0]["DeliveryPerDay"] = 4;
        await PostAsync(founder, "/api/FranchiseBusinessPlan/update", new { Stamp = (string?)plan["Stamp"], Setting = setting, Tiers = tiers });

        var saved = await GetAsync(founder, "/api/FranchiseBusinessPlan/get");
        Assert.Equal(25, (int)saved["Setting"]!["WorkingDays"]!);
        var preview = await PostAsync(founder, "/api/FranchiseBusinessPlan/preview", new { Wards = new[] { new { Tier = 1, Count = 10 } } });
        Assert.Equal(40m, (decimal)preview.SelectToken("$..PotentialDelivery")!);
    }

    /// <summary>Moving a lead to the appointment status keeps the date and place, under the status's one name.</summary>
    [Fact]
    public async Task Lead_appointment_is_kept()
    {
        var founder = await FounderAsync();
        var lead = await PostAsync(founder, "/api/FranchiseLead/create", new { FullName = "Nguyễn Văn Khách", PhoneNumber = "09" + Random.Shared.Next(10_000_000, 99_999_999), ProvinceCode = "01" });
        var id = (int)lead["Id"]!;
        var at = new DateTimeOffset(DateTime.Today.AddDays(3).AddHours(9));
        await PostAsync(founder, "/api/FranchiseLead/update-status", new { Id = id, Status = FranchiseLeadStatus.Appointment, AppointmentAt = at, AppointmentPlace = "Văn phòng Cầu Giấy" });

        var detail = await GetAsync(founder, $"/api/FranchiseLead/{id}");
        Assert.Equal("Đã hẹn gặp", (string?)detail["StatusName"]);
        Assert.Equal("Văn phòng Cầu Giấy", (string?)detail["AppointmentPlace"]);
        Assert.Equal(at.ToUnixTimeSeconds(), detail["AppointmentAt"]!.ToObject<DateTimeOffset>().ToUnixTimeSeconds());
    }

    [Fact]
    public async Task Portal_access_code_is_made_by_the_lead_sale()
    {
        var founder = await FounderAsync();
        var (sale, saleId) = await StaffAsync(null, "FranchiseLead.Search", "FranchisePortal.Sale");
        var lead = await PostAsync(founder, "/api/FranchiseLead/create", new { FullName = "Trần Thị Mã", PhoneNumber = "09" + Random.Shared.Next(10_000_000, 99_999_999), ProvinceCode = "01" });
        await PostAsync(founder, "/api/FranchiseLead/assign", new { Id = (int)lead["Id"]!, PicId = saleId });

        var code = await PostAsync(sale, "/api/FranchisePortalAccessCode/create", new { FranchiseLeadId = (int)lead["Id"]!, ProvinceCodes = new[] { "01" } });
        var detail = await GetAsync(sale, $"/api/FranchisePortalAccessCode/{(int)code["Id"]!}");
        Assert.Equal("Trần Thị Mã", (string?)detail["CustomerName"]);
    }

    /// <summary>A provider made on the AI provider screen, made default and its models synced from the stand-in, answers the assistant's test question.</summary>
    [Fact]
    public async Task Portal_assistant_config_is_saved_and_answers_through_a_provider_made_on_screen()
    {
        var founder = await FounderAsync();
        var knowledge = "Hotline nhượng quyền " + Tag();
        await PostAsync(founder, "/api/FranchisePortalAssistant/config", new { MaxQuestionsPerDay = 7, MaxContextChars = 30_000, Knowledge = knowledge });
        var config = await GetAsync(founder, "/api/FranchisePortalAssistant/config");
        Assert.Equal((knowledge, 7), ((string?)config["Knowledge"], (int)config["MaxQuestionsPerDay"]!));

        var provider = await PostAsync(founder, "/api/AiProvider/CreateOrUpdate", new { Name = "OpenAI " + Tag(), ProviderType = "OpenAI", BaseUrl = "http://127.0.0.1:5090/api.openai.com/v1", ApiKey = "sk-local-" + Tag(), IsActive = true });
        var id = (int)provider["Id"]!;
        Assert.True((bool)await ReadAsync(await founder.PutAsync($"/api/AiProvider/SetAsDefault?id={id}", null)));
        Assert.Equal(2, (int)(await PostAsync(founder, $"/api/AiProvider/SyncModels?id={id}", new { }))["ModelCount"]!);
        var models = await GetAsync(founder, $"/api/AiProvider/GetModels?id={id}");
        var chosen = (await GetAsync(founder, "/api/FranchisePortalAssistant/config"))["Providers"]!.Single(p => (int)p["Id"]! == id);
        Assert.True((bool)chosen["IsDefault"]!);
        await PostAsync(founder, "/api/FranchisePortalAssistant/config", new { ProviderId = id, ProviderPin = (string?)chosen["Pin"], Model = (string?)models[0]!["Id"], MaxQuestionsPerDay = 7, MaxContextChars = 30_000, Knowledge = knowledge });

        var (sale, saleId) = await StaffAsync(null, "FranchiseLead.Search", "FranchisePortal.Sale");
        var lead = await PostAsync(founder, "/api/FranchiseLead/create", new { FullName = "Lê Văn Hỏi", PhoneNumber = "09" + Random.Shared.Next(10_000_000, 99_999_999), ProvinceCode = "01" });
        await PostAsync(founder, "/api/FranchiseLead/assign", new { Id = (int)lead["Id"]!, PicId = saleId });
        var code = await PostAsync(sale, "/api/FranchisePortalAccessCode/create", new { FranchiseLeadId = (int)lead["Id"]!, ProvinceCodes = new[] { "01" } });
        var answer = await PostAsync(founder, "/api/FranchisePortalAssistant/ask-test", new { AccessCodeId = (int)code["Id"]!, Question = "Vốn đầu tư ban đầu bao nhiêu?" });
        Assert.Contains("Vốn đầu tư ban đầu bao nhiêu?", (string?)answer["Answer"]);
    }

    /// <summary>An Anthropic provider made on screen (no base URL: Anthropic's own) has its models synced from the stand-in.</summary>
    [Fact]
    public async Task Anthropic_provider_models_are_synced()
    {
        var founder = await FounderAsync();
        var id = (int)(await PostAsync(founder, "/api/AiProvider/CreateOrUpdate", new { Name = "Claude " + Tag(), ProviderType = "Anthropic", ApiKey = "sk-ant-local-" + Tag(), IsActive = true }))["Id"]!;
        var sync = await PostAsync(founder, $"/api/AiProvider/SyncModels?id={id}", new { });
        Assert.True((int)sync["ModelCount"]! == 2, sync.ToString());
        Assert.All(await GetAsync(founder, $"/api/AiProvider/GetModels?id={id}"), m => Assert.Equal("anthropic", (string?)m["OwnedBy"]));
    }

    /// <summary>A section made through the API holds content blocks, and a PDF uploaded to it is listed as a document.</summary>
    [Fact]
    public async Task Portal_section_holds_blocks_and_documents()
    {
        var founder = await FounderAsync();
        var slug = "chi-phi-" + Tag();
        var section = await PostAsync(founder, "/api/FranchisePortalSection/create", new { Title = "Chi phí đầu tư", Slug = slug });
        var id = (int)section["Id"]!;
        var blocks = await GetAsync(founder, $"/api/FranchisePortalSection/{id}/blocks");
        Assert.True((bool)blocks["HasBlocks"]!);
        await PostAsync(founder, $"/api/FranchisePortalSection/{id}/blocks", new
        {
            Version = (string?)blocks["DraftVersion"],
            Blocks = new[] { new { BlockType = ProductBlockType.Html, SortOrder = 1, Payload = "{\"html\":\"<p>Vốn 300 triệu</p>\"}" } },
        });
        Assert.Contains("Vốn 300 triệu", (await GetAsync(founder, $"/api/FranchisePortalSection/{id}/blocks"))["Blocks"]!.ToString());

        using var form = new MultipartFormDataContent
        {
            { new StringContent(id.ToString()), "sectionId" }, { new StringContent("Hồ sơ pháp lý"), "title" },
            { new ByteArrayContent(Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n")), "file", "phap-ly.pdf" },
        };
        await ReadAsync(await founder.PostAsync("/api/FranchisePortalFile/upload-document", form));
        var file = (await GetAsync(founder, $"/api/FranchisePortalFile/list?sectionId={id}")).Single();
        Assert.Equal(("Hồ sơ pháp lý", "application/pdf"), ((string?)file["Title"], (string?)file["ContentType"]));
    }

    [Fact]
    public async Task Franchise_price_line_names_the_missing_ward()
    {
        var founder = await FounderAsync();
        var result = await PostAsync(founder, "/api/FranchisePrice/lines", new { WardId = 0, FranchisePrice = 1_000_000 }, HttpStatusCode.BadRequest);
        Assert.Contains("WardId", result.ToString());
    }

    [Fact]
    public async Task Settlement_generates_the_period_asked()
    {
        var founder = await FounderAsync();
        var result = await PostAsync(founder, "/api/FranchiseSettlement/generate", new { Period = 202610 });
        Assert.Equal(202610, (int)result["Data"]!["Period"]!);
    }

    /// <summary>
    /// The head office enables a franchise office's wallet and lists the wallets; the office's own
    /// staff sees its summary; a refused adjustment is a 400, not a server error.
    /// </summary>
    [Fact]
    public async Task Franchise_wallets_are_listed_and_owned_by_their_office()
    {
        var founder = await FounderAsync();
        var agencyId = await AgencyAsync(AgencyType.Franchise);
        await PostAsync(founder, "/api/FranchiseWallet/wallets/enable", new { AgencyId = agencyId });
        var wallets = await GetAsync(founder, "/api/FranchiseWallet/wallets");
        Assert.Contains(wallets["Data"]!, w => (int)w["AgencyId"]! == agencyId);

        var (owner, _) = await StaffAsync(agencyId, "FranchiseWallet.View");
        var summary = await GetAsync(owner, $"/api/FranchiseWallet/summary?agencyId={agencyId}");
        Assert.True((bool)summary["Data"]!["WalletEnabled"]!);

        var refused = await PostAsync(founder, "/api/FranchiseWallet/adjustments", new { AgencyId = agencyId, Amount = 0 }, HttpStatusCode.BadRequest);
        Assert.Contains("Số tiền phải khác 0.", refused["Errors"]!.Values<string>());
    }

    /// <summary>
    /// A delivered order's COD hold (−200,000) and an approved +250,000 adjustment count alike in the
    /// summary, the wallet list and the withdrawal limit (the 5,000 delivery fee stays provisional),
    /// and still do once last month's settlement is locked and invoiced, closing at the same 50,000.
    /// </summary>
    [Fact]
    public async Task Franchise_wallet_balances_match_the_settlement()
    {
        var founder = await FounderAsync();
        int delivery, orderId;
        using (var scope = host.Services.CreateScope())
            (_, delivery, orderId) = await FranchiseLedgerTests.SeedAsync(scope.ServiceProvider.GetRequiredService<LadaDbContext>(), delivered: true);
        await PostAsync(founder, $"/api/FranchiseWallet/orders/{orderId}/reconcile", new { });
        var adjustment = await PostAsync(founder, "/api/FranchiseWallet/adjustments", new { AgencyId = delivery, EntryType = WalletEntryType.Adjustment, Amount = 250_000, Reason = "Thưởng doanh số" });
        Assert.Equal(250_000m, (decimal)(await GetAsync(founder, $"/api/FranchiseWallet/summary?agencyId={delivery}"))["Data"]!["PendingAdjustmentTotal"]!);
        await PostAsync(await FounderAsync(), $"/api/FranchiseWallet/adjustments/{(long)adjustment["Data"]!["Id"]!}/approve", new { });

        async Task<decimal[]> BalancesAsync() =>
        [
            (decimal)(await GetAsync(founder, $"/api/FranchiseWallet/summary?agencyId={delivery}"))["Data"]!["Balance"]!,
            (decimal)(await GetAsync(founder, "/api/FranchiseWallet/wallets"))["Data"]!.Single(w => (int)w["AgencyId"]! == delivery)["Balance"]!,
            (decimal)(await GetAsync(founder, $"/api/FranchiseWallet/withdrawals?agencyId={delivery}"))["Data"]!["MaxWithdrawable"]!,
        ];
        Assert.Equal([50_000m, 50_000m, 50_000m], await BalancesAsync());
        Assert.Equal(5_000m, (decimal)(await GetAsync(founder, $"/api/FranchiseWallet/summary?agencyId={delivery}"))["Data"]!["ProvisionalTotal"]!);

        // Only a past month is settled: the lines are dated into last month.
        var month = DateTime.Today.AddMonths(-1);
        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<LadaDbContext>().Set<FranchiseWalletEntry>().Where(e => e.AgencyId == delivery)
                .ExecuteUpdateAsync(u => u.SetProperty(e => e.EventAt, new DateTimeOffset(month.Year, month.Month, 15, 10, 0, 0, TimeSpan.FromHours(7))));
        await PostAsync(founder, "/api/FranchiseSettlement/generate", new { Period = month.Year * 100 + month.Month, AgencyId = delivery });
        var found = await PostAsync(founder, "/api/FranchiseSettlement/search", new { Search = new { PredicateObject = new { agencyId = delivery } } });
        var id = (int)found["Items"]!.Single()["Id"]!;
        await PostAsync(founder, $"/api/FranchiseSettlement/{id}/publish", new { });
        await PostAsync((await StaffAsync(delivery, "FranchiseSettlement.Confirm")).Client, $"/api/FranchiseSettlement/{id}/confirm", new { });
        await PostAsync(founder, $"/api/FranchiseSettlement/{id}/lock", new { });
        await PostAsync(founder, $"/api/FranchiseSettlement/{id}/mark-invoiced", new { InvoiceNoFenlelixToAgency = "HD" + Tag() });

        Assert.Equal(50_000m, (decimal)(await GetAsync(founder, $"/api/FranchiseSettlement/{id}"))["Data"]!["Settlement"]!["ClosingBalance"]!);
        Assert.Equal([50_000m, 50_000m, 50_000m], await BalancesAsync());
    }

    /// <summary>An adjustment made on last month's draft statement stays on it once approved.</summary>
    [Fact]
    public async Task Franchise_wallet_adjustment_on_a_draft_statement_stays_on_it_when_approved()
    {
        var founder = await FounderAsync();
        int delivery, orderId;
        using (var scope = host.Services.CreateScope())
            (_, delivery, orderId) = await FranchiseLedgerTests.SeedAsync(scope.ServiceProvider.GetRequiredService<LadaDbContext>(), delivered: true);
        await PostAsync(founder, $"/api/FranchiseWallet/orders/{orderId}/reconcile", new { });
        var month = DateTime.Today.AddMonths(-1);
        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<LadaDbContext>().Set<FranchiseWalletEntry>().Where(e => e.AgencyId == delivery)
                .ExecuteUpdateAsync(u => u.SetProperty(e => e.EventAt, new DateTimeOffset(month.Year, month.Month, 15, 10, 0, 0, TimeSpan.FromHours(7))));
        await PostAsync(founder, "/api/FranchiseSettlement/generate", new { Period = month.Year * 100 + month.Month, AgencyId = delivery });
        var id = (int)(await PostAsync(founder, "/api/FranchiseSettlement/search", new { Search = new { PredicateObject = new { agencyId = delivery } } }))["Items"]!.Single()["Id"]!;

        var adjustment = await PostAsync(founder, "/api/FranchiseWallet/adjustments", new { AgencyId = delivery, EntryType = WalletEntryType.Adjustment, Amount = 40_000, Reason = "Thưởng tháng trước", SettlementId = id });
        var approved = await PostAsync(await FounderAsync(), $"/api/FranchiseWallet/adjustments/{(long)adjustment["Data"]!["Id"]!}/approve", new { });
        Assert.Equal(("Đã duyệt — dòng vào số dư.", id), ((string?)approved["Message"], (int?)approved["Data"]!["SettlementId"]));
    }

    /// <summary>
    /// The wallet list and the entry search total a delivered order's lines as the summary does (the
    /// −200,000 COD hold posted, the 5,000 delivery fee provisional); a search for the provisional
    /// rows totals only those in its "InFilter" figures.
    /// </summary>
    [Fact]
    public async Task Franchise_wallet_list_and_entry_search_total_as_the_summary()
    {
        var founder = await FounderAsync();
        int delivery, orderId;
        using (var scope = host.Services.CreateScope())
            (_, delivery, orderId) = await FranchiseLedgerTests.SeedAsync(scope.ServiceProvider.GetRequiredService<LadaDbContext>(), delivered: true);
        await PostAsync(founder, $"/api/FranchiseWallet/orders/{orderId}/reconcile", new { });

        var summary = (await GetAsync(founder, $"/api/FranchiseWallet/summary?agencyId={delivery}"))["Data"]!;
        Assert.Equal((-200_000m, 5_000m), ((decimal)summary["Balance"]!, (decimal)summary["ProvisionalTotal"]!));
        var listed = (await GetAsync(founder, "/api/FranchiseWallet/wallets"))["Data"]!.Single(w => (int)w["AgencyId"]! == delivery);
        Assert.Equal(5_000m, (decimal)listed["ProvisionalTotal"]!);
        var found = await PostAsync(founder, "/api/FranchiseWallet/entries/search", new { Search = new { PredicateObject = new { agencyId = delivery, status = (int)WalletEntryStatus.Pending } } });
        Assert.Equal((-200_000m, 5_000m, 0m, 5_000m), ((decimal)found["Balance"]!, (decimal)found["ProvisionalTotal"]!,
            (decimal)found["PostedTotalInFilter"]!, (decimal)found["ProvisionalTotalInFilter"]!));
    }

    /// <summary>A date-only "to" date is its whole day: a search from and to today finds and totals today's approved adjustment.</summary>
    [Fact]
    public async Task Franchise_wallet_entry_search_keeps_the_whole_to_day()
    {
        var founder = await FounderAsync();
        var agencyId = await AgencyAsync(AgencyType.Franchise);
        await PostAsync(founder, "/api/FranchiseWallet/wallets/enable", new { AgencyId = agencyId });
        var adjustment = await PostAsync(founder, "/api/FranchiseWallet/adjustments", new { AgencyId = agencyId, EntryType = WalletEntryType.Adjustment, Amount = 70_000, Reason = "Thưởng" });
        await PostAsync(await FounderAsync(), $"/api/FranchiseWallet/adjustments/{(long)adjustment["Data"]!["Id"]!}/approve", new { });
        var today = DateTimeOffset.Now.ToOffset(TimeSpan.FromHours(7)).ToString("yyyy-MM-dd");
        var found = await PostAsync(founder, "/api/FranchiseWallet/entries/search", new { Search = new { PredicateObject = new { agencyId, fromDate = today, toDate = today } } });
        Assert.Equal((1, 70_000m), ((int)found["TotalRecord"]!, (decimal)found["PostedTotalInFilter"]!));
    }

    /// <summary>A return-fee debt marked as collected outside the system names the manager who closed it.</summary>
    [Fact]
    public async Task Return_fee_debt_settled_outside_is_closed_by_the_acting_user()
    {
        var userName = "f" + Tag();
        var founder = (await HostedFounder.LogInAsync(host, userName)).Client;
        var agencyId = await AgencyAsync(AgencyType.Franchise);
        var wallet = await PostAsync(founder, "/api/FranchiseWallet/wallets/enable", new { AgencyId = agencyId });
        var entry = new FranchiseWalletEntry
        {
            WalletId = (int)wallet["Data"]!["WalletId"]!, AgencyId = agencyId, OrderId = 900_000 + agencyId, OrderCode = "DH" + Tag(),
            EntryType = WalletEntryType.ReturnFeeDebt, Amount = 15_000m, EventAt = DateTimeOffset.Now, UpdatedByUserName = "he.thong",
        };
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            context.Add(entry);
            await context.SaveChangesAsync();
        }

        var settled = await PostAsync(founder, $"/api/FranchiseWallet/return-fee-debts/{entry.Id}/settle-outside", new { Reason = "Đã chuyển khoản ngoài hệ thống, có chứng từ" });
        Assert.Equal(("Đã thu", userName), ((string?)settled["Data"]!["StatusName"], (string?)settled["Data"]!["ClosedByUserName"]));
    }

    [Fact]
    public async Task Internal_price_suggests_the_configured_code_pattern()
    {
        var founder = await FounderAsync();
        var code = await GetAsync(founder, "/api/InternalPrice/suggest-code?kind=4&date=2026-05-20");
        Assert.Equal("VON-2026Q2-01", (string?)code["Data"]);
    }

    /// <summary>The ledger's shared-transaction context is built on the configured database, here PostgreSQL.</summary>
    [Fact]
    public async Task Ledger_scope_runs_on_the_configured_database()
    {
        var agencyId = await AgencyAsync(AgencyType.Franchise);
        using var scope = host.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        await using var transaction = await context.Database.BeginTransactionAsync();
        await using var ledger = new FranchiseLedgerScope(transaction);
        Assert.Equal(AgencyType.Franchise, await ledger.Db.Set<Agency>().Where(a => a.Id == agencyId).Select(a => a.AgencyType).SingleAsync());
    }

    /// <summary>A 5×3 PNG.</summary>
    private static readonly byte[] CoverPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAUAAAADCAIAAADUVFKvAAAADklEQVR4nGM4gQoYCPABTB0jKQQhBH8AAAAASUVORK5CYII=");
}

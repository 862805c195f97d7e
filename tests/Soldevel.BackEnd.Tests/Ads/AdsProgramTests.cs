/*
 * Drives the ads endpoints of the hosted program as a signed-in Founder client. AccountAsync makes
 * a Google connection through the API and writes an AdsAccount row under that connection's id.
 * DraftCampaignAsync builds a one-group draft campaign on that account. The tests then hang
 * keywords, schedules, bid previews, metrics and issues off those ids. Each test uses its own
 * founder name, phone and external id, so rows made by one test never satisfy another test's
 * Single or Contains checks.
 */
using System.Net;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Tests.Startup;
using static Soldevel.BackEnd.Tests.ContentStore.ProgramCalls;

namespace Soldevel.BackEnd.Tests.Ads;

/// <summary>
/// The ads screens through the running program: a connection made on its screen, the account
/// the platform would list under it (the platform is a stand-in, so the account is stored
/// directly), then a draft campaign and what hangs on it.
/// </summary>
[Collection(ProgramCollection.Name)]
public class AdsProgramTests(ProgramHost host) : IClassFixture<ProgramHost>
{
    /// <summary>
    /// Returns the signed-in client together with the ids of a new connection and of the one
    /// account under it. The connection's LoginCustomerId and name both carry externalId, so its
    /// name reads "Google " plus that id. The account row is written through a scoped
    /// LadaDbContext, and its Id is filled in by SaveChangesAsync before it is returned.
    /// </summary>
    private async Task<(HttpClient Client, int ConnectionId, int AccountId)> AccountAsync(string founder, string phone, string externalId)
    {
        var client = await FounderClientAsync(host, founder, phone);
        var connection = await PostAsync(client, "/api/ads/connection/create-or-update", new
        {
            Name = "Google " + externalId, Platform = AdsPlatform.Google, ClientId = "cid", ClientSecret = "secret", DeveloperToken = "dev", LoginCustomerId = externalId
        });
        // The response's Id is cast to int because AdsAccount.AdsConnectionId takes it as an int
        // foreign key.
        var connectionId = (int)connection["Id"]!;
        // LadaDbContext is a scoped service, so it is resolved from a scope made for this write.
        // The using declaration disposes the scope when the method returns.
        using var scope = host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        var account = new AdsAccount { AdsConnectionId = connectionId, Platform = AdsPlatform.Google, ExternalId = externalId, Name = "Tài khoản " + externalId, CurrencyCode = "VND", IsActive = true };
        db.Add(account);
        await db.SaveChangesAsync();
        return (client, connectionId, account.Id);
    }

    /// <summary>
    /// Saves a Daily-budget campaign of 500000 with one group bidding 3000, then returns the
    /// campaign Guid and the group Guid. The group's id is read from the campaign detail, and index
    /// 0 is that group because only one group was sent.
    /// </summary>
    private static async Task<(Guid Campaign, Guid Group)> DraftCampaignAsync(HttpClient client, int accountId)
    {
        var saved = await PostAsync(client, "/api/ads/campaign/create-or-update", new
        {
            AdsAccountId = accountId, Name = "Xe tải tháng 12", Objective = AdsObjective.Awareness, BudgetType = AdsBudgetType.Daily, BudgetAmount = 500000,
            Groups = new[] { new { Name = "Thuê xe tải", CpcBid = 3000, Targeting = new { Keywords = new[] { "thuê xe tải" }, LocationIds = new[] { "2704" } } } }
        });
        var campaignId = (Guid)saved["Id"]!;
        var detail = await GetAsync(client, $"/api/ads/campaign/{campaignId}");
        // The Guid casts throw if the detail has no group, so a campaign saved without its group
        // fails here rather than later.
        return (campaignId, (Guid)detail["Groups"]![0]!["Id"]!);
    }

    [Fact]
    public async Task A_connection_lists_its_account_and_the_nav_opens_to_the_Founder()
    {
        var (client, connectionId, accountId) = await AccountAsync("ads-founder1", "0900002911", "1112223334");

        var connection = await GetAsync(client, $"/api/ads/connection/{connectionId}");
        // The name is built from the external id, and the stored client secret comes back only as
        // the mask "***".
        Assert.Equal(("Google 1112223334", "***"), ((string?)connection["Name"], (string?)connection["MaskedClientSecret"]));
        var accounts = JArray.Parse(await client.GetStringAsync($"/api/ads/account/by-connection/{connectionId}"));
        // Assert.Single proves the connection lists exactly the one account written in
        // AccountAsync and no other.
        Assert.Equal(accountId, (int)Assert.Single(accounts)["Id"]!);
        var nav = await GetAsync(client, "/api/ads/nav-permissions");
        // canPublish is true for a Founder; the key is lower camel case, unlike the other response
        // fields read here.
        Assert.True((bool)nav["canPublish"]!);
    }

    [Fact]
    public async Task An_eight_character_secret_is_shown_only_as_a_mask()
    {
        var client = await FounderClientAsync(host, "ads-founder-mask", "0900005103");
        var saved = await PostAsync(client, "/api/ads/connection/create-or-update", new
        {
            Name = "Google 5551035103", Platform = AdsPlatform.Google, ClientId = "cid", ClientSecret = "ABCD1234", DeveloperToken = "WXYZ9876", LoginCustomerId = "5551035103"
        });
        var connection = await GetAsync(client, $"/api/ads/connection/{(int)saved["Id"]!}");
        // Both eight-character values come back as the same "***", with none of their characters
        // shown.
        Assert.Equal(("***", "***"), ((string?)connection["MaskedClientSecret"], (string?)connection["MaskedDeveloperToken"]));
    }

    [Fact]
    public async Task A_draft_campaign_takes_a_keyword_a_schedule_and_a_bid_preview_without_the_platform()
    {
        var (client, _, accountId) = await AccountAsync("ads-founder2", "0900002912", "2223334445");
        var (campaignId, groupId) = await DraftCampaignAsync(client, accountId);

        var group = await GetAsync(client, $"/api/ads/group/{groupId}");
        // The 3000 sent as CpcBid in DraftCampaignAsync reads back on the group as the decimal
        // 3000.
        Assert.Equal(3000m, (decimal)group["Group"]!["CpcBid"]!);

        await PostAsync(client, "/api/ads/keyword/create-or-update", new { AdsCampaignId = campaignId, AdsGroupId = groupId, Text = "thuê xe tải giá rẻ", MatchType = AdsKeywordMatchType.Phrase });
        var keywords = await GetAsync(client, $"/api/ads/keyword/by-group/{groupId}");
        // The phrase keyword saved for this campaign and group is listed when the group's keywords
        // are read.
        Assert.Contains(keywords["Keywords"]!, k => (string?)k["Text"] == "thuê xe tải giá rẻ");

        await PostAsync(client, "/api/ads/schedule/create-or-update", new { AdsCampaignId = campaignId, DayOfWeek = DayOfWeek.Monday, StartHour = 8, EndHour = 18, BidModifier = 1.2m });
        var schedule = await GetAsync(client, $"/api/ads/schedule/by-campaign/{campaignId}");
        // The Monday slot from hour 8 to 18 is the only schedule item on this campaign. Its
        // BidModifier of 1.2 is sent but not checked.
        var slot = Assert.Single(schedule["Items"]!);
        Assert.Equal((8, 18), ((int)slot["StartHour"]!, (int)slot["EndHour"]!));

        // The connection is still a draft, so the preview skips the group and keeps its bid.
        var preview = await PostAsync(client, "/api/ads/bulk-bid/preview", new { Level = 1, EntityIds = new[] { groupId }, Operation = 1, Value = 4000 });
        var row = Assert.Single(preview["Rows"]!);
        // The only row keeps the old bid of 3000 rather than the requested 4000, and the skipped
        // count of 1 is that same group.
        Assert.Equal((3000m, 1), ((decimal)row["OldBid"]!, (int)preview["SkippedCount"]!));
    }

    [Fact]
    public async Task A_creative_is_stored_with_its_headlines()
    {
        var client = await FounderClientAsync(host, "ads-founder3", "0900002913");
        var saved = await PostAsync(client, "/api/ads/creative/create-or-update", new
        {
            Name = "Mẫu thuê xe", Platform = AdsPlatform.Google, Headlines = new[] { "Thuê xe tải giá rẻ", "Xe tải 24/7", "Gọi ngay" },
            Descriptions = new[] { "Xe tải các cỡ, giao nhanh trong ngày.", "Báo giá minh bạch." }, FinalUrl = "https://example.com/thue-xe"
        });
        var creative = await GetAsync(client, $"/api/ads/creative/{(Guid)saved["Id"]!}");
        // Assert.Equal compares sequences element by element, so the three headlines must come
        // back in the order they were sent.
        Assert.Equal(new[] { "Thuê xe tải giá rẻ", "Xe tải 24/7", "Gọi ngay" }, creative["Headlines"]!.Select(h => (string)h!));
    }

    [Fact]
    public async Task The_report_sums_an_accounts_daily_figures_and_the_issue_list_flags_it_unsynced()
    {
        var (client, _, accountId) = await AccountAsync("ads-founder4", "0900002914", "3334445556");
        using (var scope = host.Services.CreateScope())
        {
            // The figures a metrics sync would bring from the platform.
            var db = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            // Two daily campaign rows on the same account, each with a new EntityId: 10 and 30
            // clicks, costs of 50000 and 70000, and impressions ten times the clicks.
            foreach (var (day, clicks, cost) in new[] { (1, 10L, 50000m), (2, 30L, 70000m) })
                db.Add(new AdsMetricDaily { Level = AdsMetricLevel.Campaign, EntityId = Guid.NewGuid(), Date = new DateOnly(2026, 12, day), Platform = AdsPlatform.Google, AdsAccountId = accountId, Impressions = clicks * 10, Clicks = clicks, Cost = cost });
            await db.SaveChangesAsync();
        }

        var summary = await GetAsync(client, $"/api/ads/report/account-summary/{accountId}?fromDate=2026-12-01&toDate=2026-12-14");
        // Both days fall in the queried range, so the account summary adds them across entities:
        // 10 + 30 = 40 clicks and 50000 + 70000 = 120000 cost.
        Assert.Equal((40L, 120000m), ((long)summary["Clicks"]!, (decimal)summary["Cost"]!));
        var issues = JArray.Parse(await client.GetStringAsync($"/api/ads/issue/list?adsAccountId={accountId}"));
        // Type is read as AdsIssueType. The account has metric rows but was never synced, and it
        // is still listed with a StaleAccount issue.
        Assert.Contains(issues, i => i["Type"]!.ToObject<AdsIssueType>() == AdsIssueType.StaleAccount);
    }

    [Fact]
    public async Task The_OAuth_callback_without_an_error_reaches_the_connection_service()
    {
        // The client is not signed in. The code is present and no error parameter is given, so the
        // call reaches the service, which rejects the state value.
        var response = await host.CreateClient().GetAsync("/api/ads/connection/oauth-callback?code=abc&state=khong-co");
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The refusal comes as 200 with success false rather than as an HTTP error status, and its
        // message mentions the state.
        Assert.False((bool)body["success"]!);
        Assert.Contains("state", (string)body["message"]!);
    }
}

/*
 * Runs against the shared Postgres fixture and builds the ads services by hand over repositories
 * of one LadaDbContext, with the Google adapter the program registers. Each test seeds a connected
 * Google account and creates a draft campaign through CreateOrUpdateAsync. To stand for a push, it
 * then sets external ids and sync statuses directly on tracked entities and saves, before calling
 * a service again. Assertions read back with AsNoTracking, so they see what was saved rather than
 * the objects the context already tracks. The keyword test swaps the adapter for a DispatchProxy
 * that answers the keyword read from a list the test controls.
 */
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters.Google;

namespace Soldevel.BackEnd.Tests.Ads;

/// <summary>
/// Campaign drafts and status changes through the ads services, with the Google adapter the
/// program registers (its client library is the stand-in, so nothing here may reach it).
/// </summary>
[Collection(PostgresCollection.Name)]
public class AdsCampaignTests(PostgresDatabase database)
{
    /// <summary>
    /// Builds a fresh factory on each call holding only the Google adapter. Its IHttpClientFactory
    /// comes from a throwaway service provider, so no test shares clients with another.
    /// </summary>
    private static IAdsPlatformAdapterFactory AdapterFactory()
    {
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return new AdsPlatformAdapterFactory([new GoogleAdsAdapter(new GoogleAdsClientFactory(), http, NullLogger<GoogleAdsAdapter>.Instance)]);
    }

    /// <summary>
    /// Every service gets its own repository instances, but all of them wrap the one context passed
    /// in, the same one the test edits and queries. The metrics and groups services share this
    /// call's adapter factory with the campaign service.
    /// </summary>
    private static AdsCampaignService CampaignService(LadaDbContext context)
    {
        var adapters = AdapterFactory();
        var syncLog = new AdsSyncLogService(new Repository<AdsSyncLog>(context), new Repository<AdsConnection>(context));
        var metrics = new AdsMetricService(new Repository<AdsMetricDaily>(context), new Repository<AdsAccount>(context),
            new Repository<AdsCampaign>(context), new Repository<AdsGroup>(context), new Repository<AdsItem>(context),
            new Repository<AdsKeyword>(context), adapters, syncLog, NullLogger<AdsMetricService>.Instance);
        var groups = new AdsGroupService(new Repository<AdsGroup>(context), new Repository<AdsItem>(context),
            new Repository<AdsKeyword>(context), new Repository<AdsMetricDaily>(context), adapters);
        return new AdsCampaignService(new Repository<AdsCampaign>(context), new Repository<AdsGroup>(context),
            new Repository<AdsItem>(context), new Repository<AdsTargeting>(context), new Repository<AdsCreative>(context),
            new Repository<AdsAccount>(context), new Repository<AdsMetricDaily>(context), metrics, groups, adapters);
    }

    private static AdsPublishService PublishService(LadaDbContext context) => new(
        new Repository<AdsCampaign>(context), new Repository<AdsGroup>(context), new Repository<AdsItem>(context),
        new Repository<AdsCreative>(context), new Repository<AdsTargeting>(context), new Repository<AdsAccount>(context),
        AdapterFactory(), new AdsSyncLogService(new Repository<AdsSyncLog>(context), new Repository<AdsConnection>(context)),
        NullLogger<AdsPublishService>.Instance);

    /// <summary>
    /// Adding the account also inserts its connection through the navigation, so after the save
    /// account.AdsConnectionId holds the new connection's key, which the first test compares
    /// against.
    /// </summary>
    private static async Task<AdsAccount> SeedAccountAsync(LadaDbContext context)
    {
        var connection = new AdsConnection { Name = "Google chính", Platform = AdsPlatform.Google, Status = AdsConnectionStatus.Connected, IsActive = true };
        var account = new AdsAccount
        {
            AdsConnection = connection,
            Platform = AdsPlatform.Google,
            ExternalId = "1234567890",
            Name = "Tài khoản quảng cáo",
            CurrencyCode = "VND",
            IsActive = true
        };
        context.Add(account);
        await context.SaveChangesAsync();
        return account;
    }

    /// <summary>
    /// The padded name and the keyword list are what the first test checks cleaning against. The
    /// list holds a space-prefixed keyword, a duplicate differing only in case, and an empty
    /// string. The model sets no currency, so a stored currency can only come from the account.
    /// </summary>
    private static AdsCampaignModel Draft(int accountId) => new()
    {
        AdsAccountId = accountId,
        Name = "  Xe tải tháng 12 ",
        Objective = AdsObjective.Sales,
        BudgetType = AdsBudgetType.Daily,
        BudgetAmount = 500000,
        Groups =
        [
            new AdsGroupModel
            {
                Name = "Thuê xe tải",
                CpcBid = 3000,
                Targeting = new AdsTargetingModel { Keywords = [" thuê xe tải", "Thuê xe tải", ""], LocationIds = ["2704"] }
            }
        ]
    };

    [Fact]
    public async Task Saves_a_draft_campaign_with_its_group_and_cleaned_targeting()
    {
        await using var context = database.CreateContext();
        var account = await SeedAccountAsync(context);

        // The same two trailing arguments are passed to every service call in these tests.
        var result = await CampaignService(context).CreateOrUpdateAsync(Draft(account.Id), 7, "tester");

        Assert.Equal(Result.Success, result.Result);
        var campaign = await context.AdsCampaigns.AsNoTracking().SingleAsync(x => x.Id == result.Id);
        Assert.Equal("Xe tải tháng 12", campaign.Name);
        // A newly created campaign starts as Draft and NotSynced.
        Assert.Equal((AdsEntityStatus.Draft, AdsSyncStatus.NotSynced), (campaign.Status, campaign.SyncStatus));
        // Both values are taken from the seeded account: its connection, and "VND".
        Assert.Equal((account.AdsConnectionId, "VND"), (campaign.AdsConnectionId, campaign.CurrencyCode));
        var group = await context.AdsGroups.AsNoTracking().SingleAsync(x => x.AdsCampaignId == campaign.Id);
        var targeting = await context.AdsTargetings.AsNoTracking().SingleAsync(x => x.AdsGroupId == group.Id);
        // Trimming gives "thuê xe tải"; "Thuê xe tải" is then dropped as a case-only duplicate and
        // the empty entry is removed, leaving the first one.
        Assert.Equal(new[] { "thuê xe tải" }, JsonConvert.DeserializeObject<string[]>(targeting.KeywordsJson));
    }

    [Fact]
    public async Task A_campaign_being_pushed_cannot_be_edited_and_an_edit_after_a_push_marks_it_out_of_sync()
    {
        await using var context = database.CreateContext();
        var account = await SeedAccountAsync(context);
        var service = CampaignService(context);
        var model = Draft(account.Id);
        // Feeding the returned Id back into the model turns every later call into an update of the
        // same campaign.
        model.Id = (await service.CreateOrUpdateAsync(model, 7, "tester")).Id;

        // The publish path marks a push in progress as PendingSync.
        var campaign = await context.AdsCampaigns.SingleAsync(x => x.Id == model.Id);
        // An external id together with PendingSync is the state of a campaign whose push is still
        // running; the edit below must be refused.
        campaign.ExternalId = "987";
        campaign.SyncStatus = AdsSyncStatus.PendingSync;
        await context.SaveChangesAsync();
        var refused = await service.CreateOrUpdateAsync(model, 7, "tester");
        Assert.Equal(Result.Failed, refused.Result);

        // Now pushed and Synced, so the edit is allowed but must flag the campaign OutOfSync and
        // record detail of what differs.
        campaign.SyncStatus = AdsSyncStatus.Synced;
        await context.SaveChangesAsync();
        // The draft group has no external id, so dropping it does not block the edit.
        model.Groups = [];
        var edited = await service.CreateOrUpdateAsync(model, 7, "tester");

        Assert.Equal(Result.Success, edited.Result);
        var stored = await context.AdsCampaigns.AsNoTracking().SingleAsync(x => x.Id == model.Id);
        Assert.Equal(AdsSyncStatus.OutOfSync, stored.SyncStatus);
        Assert.NotNull(stored.OutOfSyncDetailJson);
    }

    [Fact]
    public async Task An_edit_leaving_out_a_pushed_group_is_refused_before_anything_is_written()
    {
        await using var context = database.CreateContext();
        var account = await SeedAccountAsync(context);
        var service = CampaignService(context);
        var model = Draft(account.Id);
        model.Id = (await service.CreateOrUpdateAsync(model, 7, "tester")).Id;
        var group = await context.AdsGroups.SingleAsync(x => x.AdsCampaignId == model.Id);
        // With an external id and Synced, the group counts as pushed; the edit below replaces it
        // with a new group and so leaves it out.
        group.ExternalId = "321";
        group.SyncStatus = AdsSyncStatus.Synced;
        await context.SaveChangesAsync();

        model.Name = "Xe tải tháng 1";
        model.Groups = [new AdsGroupModel { Name = "Nhóm mới", CpcBid = 2000 }];
        var refused = await service.CreateOrUpdateAsync(model, 7, "tester");

        Assert.Equal(Result.Failed, refused.Result);
        // The old name is still stored, which shows the refusal happens before the campaign row is
        // updated. The group check shows the pushed group was neither removed nor joined by the
        // new one.
        Assert.Equal("Xe tải tháng 12", (await context.AdsCampaigns.AsNoTracking().SingleAsync(x => x.Id == model.Id)).Name);
        Assert.Equal(new[] { "Thuê xe tải" }, await context.AdsGroups.AsNoTracking()
            .Where(x => x.AdsCampaignId == model.Id && !x.IsDeleted).Select(x => x.Name).ToArrayAsync());
    }

    [Fact]
    public async Task A_draft_group_left_out_of_an_edit_takes_its_targeting_with_it()
    {
        await using var context = database.CreateContext();
        var account = await SeedAccountAsync(context);
        var service = CampaignService(context);
        var model = Draft(account.Id);
        model.Id = (await service.CreateOrUpdateAsync(model, 7, "tester")).Id;
        var groupId = (await context.AdsGroups.AsNoTracking().SingleAsync(x => x.AdsCampaignId == model.Id)).Id;

        model.Groups = [];
        var edited = await service.CreateOrUpdateAsync(model, 7, "tester");

        Assert.Equal(Result.Success, edited.Result);
        // The check passes whether the targeting row was soft-deleted or removed outright.
        Assert.False(await context.AdsTargetings.AnyAsync(x => x.AdsGroupId == groupId && !x.IsDeleted));
    }

    /// <summary>The Google adapter with the keywords the platform holds in place of its keyword read.</summary>
    public class KeywordsPlatform : DispatchProxy
    {
        /// <summary>
        /// Each proxy builds its own real Google adapter from a new factory. Every call except
        /// FetchKeywordsAsync is forwarded to that adapter.
        /// </summary>
        public IAdsPlatformAdapter Google = AdapterFactory().GetAdapter(AdsPlatform.Google);
        public List<AdsKeywordDto> Keywords = [];

        /// <summary>
        /// ToList hands the service a copy taken at call time, so the test can reassign Keywords
        /// between syncs without the service seeing a shared list.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == nameof(IAdsPlatformAdapter.FetchKeywordsAsync)
            ? Task.FromResult(Keywords.ToList())
            : method.Invoke(Google, args);
    }

    [Fact]
    public async Task A_keyword_deleted_here_is_not_read_back_in_until_the_platform_has_dropped_it()
    {
        await using var context = database.CreateContext();
        var account = await SeedAccountAsync(context);
        var campaignId = (await CampaignService(context).CreateOrUpdateAsync(Draft(account.Id), 7, "tester")).Id;
        var group = await context.AdsGroups.SingleAsync(x => x.AdsCampaignId == campaignId);
        (await context.AdsCampaigns.SingleAsync(x => x.Id == campaignId)).ExternalId = "987";
        group.ExternalId = "321";
        // The keyword is marked synced an hour ago, with UpdatedTime equal to that time.
        var synced = DateTimeOffset.Now.AddHours(-1);
        var keyword = new AdsKeyword
        {
            Id = Guid.NewGuid(), AdsCampaignId = campaignId, AdsGroupId = group.Id, AdsAccountId = account.Id, Platform = AdsPlatform.Google,
            Level = AdsEntityLevel.AdGroup, Text = "thuê xe tải", MatchType = AdsKeywordMatchType.Phrase, ExternalId = "555",
            Status = AdsEntityStatus.Active, SyncStatus = AdsSyncStatus.Synced, LastSyncedAt = synced, UpdatedTime = synced
        };
        context.Add(keyword);
        await context.SaveChangesAsync();
        // The created object both implements IAdsPlatformAdapter and is a KeywordsPlatform, hence
        // the cast through object to set its list.
        var platform = DispatchProxy.Create<IAdsPlatformAdapter, KeywordsPlatform>();
        var onPlatform = new AdsKeywordDto { ExternalId = "555", ExternalCampaignId = "987", ExternalGroupId = "321", Level = AdsEntityLevel.AdGroup, Text = "thuê xe tải", MatchType = AdsKeywordMatchType.Phrase, Status = AdsEntityStatus.Active };
        ((KeywordsPlatform)(object)platform).Keywords = [onPlatform];
        var service = new AdsKeywordService(new Repository<AdsKeyword>(context), new Repository<AdsCampaign>(context), new Repository<AdsGroup>(context),
            new Repository<AdsMetricDaily>(context), new AdsPlatformAdapterFactory([platform]),
            new AdsSyncLogService(new Repository<AdsSyncLog>(context), new Repository<AdsConnection>(context)), NullLogger<AdsKeywordService>.Instance);

        // Deleted here, then read before the removal is pushed (the read-back after another group's push).
        await service.DeleteAsync(keyword.Id, 7, "tester");
        // The platform still lists "555", yet the sync must not bring back the keyword deleted
        // here.
        Assert.Equal(Result.Success, (await service.SyncFromPlatformAsync(campaignId, 7, "tester")).Result);
        Assert.False(await context.AdsKeywords.AnyAsync(x => x.AdsCampaignId == campaignId && !x.IsDeleted));

        // The push removed it; added again on the platform later, it is read in.
        ((KeywordsPlatform)(object)platform).Keywords = [];
        // A sync with an empty platform list lets the service see that the platform has dropped
        // the keyword.
        await service.SyncFromPlatformAsync(campaignId, 7, "tester");
        ((KeywordsPlatform)(object)platform).Keywords = [onPlatform];
        // Once the platform lists "555" again, the sync must bring the keyword back as a live row.
        await service.SyncFromPlatformAsync(campaignId, 7, "tester");
        Assert.True(await context.AdsKeywords.AnyAsync(x => x.AdsCampaignId == campaignId && !x.IsDeleted && x.ExternalId == "555"));
    }

    [Fact]
    public async Task Bulk_status_skips_campaigns_not_pushed_or_already_running_without_calling_the_platform()
    {
        await using var context = database.CreateContext();
        var account = await SeedAccountAsync(context);
        var service = CampaignService(context);
        var draftId = (await service.CreateOrUpdateAsync(Draft(account.Id), 7, "tester")).Id;
        // Both campaigns come from the same draft; only the second is turned into one that was
        // pushed and is already active.
        var runningId = (await service.CreateOrUpdateAsync(Draft(account.Id), 7, "tester")).Id;
        var running = await context.AdsCampaigns.SingleAsync(x => x.Id == runningId);
        running.ExternalId = "555";
        running.Status = AdsEntityStatus.Active;
        running.SyncStatus = AdsSyncStatus.Synced;
        await context.SaveChangesAsync();

        var result = await PublishService(context).SetStatusManyAsync([draftId, runningId, runningId], AdsEntityStatus.Running, 7, "tester");

        Assert.False(result.Rejected);
        Assert.Equal(Result.Success, result.Result);
        Assert.Equal((0, 0, 2), (result.SuccessCount, result.FailedCount, result.SkippedCount));
        // Asking for Draft as the target status is rejected as a whole, rather than counted per
        // campaign.
        var rejected = await PublishService(context).SetStatusManyAsync([runningId], AdsEntityStatus.Draft, 7, "tester");
        Assert.True(rejected.Rejected);
    }
}

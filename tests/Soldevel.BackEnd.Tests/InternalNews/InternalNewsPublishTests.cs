/*
 * Tests the internal news board against Postgres through the admin and reader services. Build
 * wires both services over one LadaDbContext and shares the viewer context builder, post store and
 * role resolver between them, so the reader side reads what the admin side wrote. SeedAsync adds
 * two agencies and three staff users. DraftAsync creates a staff-only notice aimed at the first
 * agency and saves one HTML block. Each test seeds, builds, and then drives the admin service
 * through create, save blocks and publish. It then checks what the reader service returns for each
 * user.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.AppSettings;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.InternalNews;

namespace Soldevel.BackEnd.Tests.InternalNews;

/// <summary>
/// A post of the internal news board from draft to reader, through the admin and reader services:
/// only users its audience reaches see it, with the published blocks.
/// </summary>
[Collection(PostgresCollection.Name)]
public class InternalNewsPublishTests(PostgresDatabase database)
{
    /// <summary>Roles as the identity part would report them; publish-all for every user here.</summary>
    private sealed class FixedRoles(params string[] roles) : IUserRoleResolver
    {
        /// <summary>
        /// Ignores userId and returns the roles given at construction, so the publisher, the reader
        /// and the outsider all get the same roles.
        /// </summary>
        public Task<List<string>> GetRolesAsync(int userId) => Task.FromResult(roles.ToList());
    }

    /// <summary>
    /// Bundles the two services so that a test passes a single value to DraftAsync.
    /// </summary>
    private sealed record Services(InternalNewsAdminService Admin, InternalNewsService Reader);

    /// <summary>
    /// Every repository here wraps the same context passed in, so the admin writes and the reader
    /// queries in a test go through one unit of work.
    /// </summary>
    private static Services Build(LadaDbContext context)
    {
        var users = new UserRepository<User>(context);
        // The reader service also gets this resolver. The outsider test below still expects an
        // empty feed, so visibility is checked with the publish-all role present.
        var roles = new FixedRoles(InternalNewsNavPermissions.PublishAll);
        var contexts = new ViewerContextBuilder(users, new Repository<Agency>(context), roles);
        var store = new InternalNewsPostStore(new Repository<InternalNewsPost>(context), new Repository<InternalNewsRead>(context));
        // Gets a fresh in-memory cache on each Build, so config values are not carried between
        // tests.
        var appConfig = new AppConfigService(new Repository<Lada.Framework.Data.Domains.AppConfig>(context),
            new MemoryCacheService(new MemoryCache(new MemoryCacheOptions())));
        // Uses default MediaProcessingSettings, so block validation here runs with library
        // defaults.
        var blockContexts = new BlockValidationContextFactory(appConfig, Options.Create(new MediaProcessingSettings()));
        // No notification is sent: the posts here do not notify on publish.
        var admin = new InternalNewsAdminService(
            new Repository<InternalNewsPost>(context), new Repository<InternalNewsBlock>(context),
            new Repository<InternalNewsAudience>(context), new Repository<InternalNewsRead>(context),
            new Repository<InternalNewsFile>(context), new Repository<Permission>(context), new Repository<Agency>(context),
            users, contexts, store, blockContexts, new InternalNewsHtmlSanitizer(), null!,
            NullLogger<InternalNewsAdminService>.Instance);
        // Shares users, contexts, store and roles with the admin service rather than building
        // second copies.
        var reader = new InternalNewsService(
            new Repository<InternalNewsPost>(context), new Repository<InternalNewsAudience>(context),
            new Repository<InternalNewsRead>(context), new Repository<InternalNewsFile>(context), users, contexts, store, roles);
        return new Services(admin, reader);
    }

    /// <summary>
    /// Saves the agencies first so that their Ids exist before the Staff helper reads agency.Id.
    /// </summary>
    private static async Task<(Agency Office, User Publisher, User Reader, User Outsider)> SeedAsync(LadaDbContext context)
    {
        // Takes the first eight hex characters of a Guid, so user names stay unique across tests
        // sharing the database.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var office = new Agency { Name = "Văn phòng " + tag, AgencyType = AgencyType.LadaCompany };
        var other = new Agency { Name = "Kho " + tag, AgencyType = AgencyType.LadaCompany };
        context.AddRange(office, other);
        await context.SaveChangesAsync();
        User Staff(string name, Agency agency) => new()
        {
            UserName = name + "." + tag, NormalizedUserName = (name + "." + tag).ToUpperInvariant(),
            FullName = name, UserType = UserType.Staff, AgencyId = agency.Id
        };
        // The publisher and the reader belong to the office that the draft targets. The outsider
        // belongs to the other agency.
        var publisher = Staff("Nguyễn Hạnh", office);
        var reader = Staff("Trần Minh", office);
        var outsider = Staff("Lê Lan", other);
        context.AddRange(publisher, reader, outsider);
        await context.SaveChangesAsync();
        return (office, publisher, reader, outsider);
    }

    private static async Task<int> DraftAsync(Services services, Agency office, InternalNewsActor actor)
    {
        // Targets the whole office by Agency audience. NotifyOnPublish is false, which matches the
        // null notification dependency passed in Build.
        var created = await services.Admin.CreateOrUpdateAsync(new InternalNewsPostModel
        {
            Title = "Lịch nghỉ Tết",
            Kind = InternalNewsKind.Notice,
            AudienceScope = InternalNewsAudienceScope.StaffOnly,
            Audiences = [new InternalNewsAudienceModel { Kind = InternalNewsAudienceKind.Agency, TargetId = office.Id }],
            NotifyOnPublish = false,
        }, actor);
        Assert.True(created.Result == Lada.Framework.DTO.Result.Success, created.Message);

        // The payload is a JSON object with an html field. The reader detail check later searches
        // for this paragraph text.
        var saved = await services.Admin.SaveBlocksAsync(created.Id,
            [new ProductBlockModel { BlockType = ProductBlockType.Html, Payload = "{\"html\":\"<p>Nghỉ từ 28 Tết.</p>\"}" }], actor);
        Assert.True(saved.Result == Lada.Framework.DTO.Result.Success, saved.Message);
        return created.Id;
    }

    [Fact]
    public async Task A_published_post_reaches_its_audience_only_with_its_published_blocks()
    {
        await using var context = database.CreateContext();
        var (office, publisher, reader, outsider) = await SeedAsync(context);
        var services = Build(context);
        var actor = new InternalNewsActor(publisher.Id, publisher.UserName!);
        var postId = await DraftAsync(services, office, actor);

        // The draft already targets the reader's agency, yet the unread count is 0, so an
        // unpublished post counts for nobody.
        Assert.Equal(0, await services.Reader.UnreadCountAsync(reader.Id));
        // A default publish model sets no ExpectedDraftVersion, unlike the third test.
        var published = await services.Admin.PublishAsync(postId, new InternalNewsPublishModel(), actor);
        Assert.True(published.Result == Lada.Framework.DTO.Result.Success, published.Message);

        var feed = await services.Reader.FeedAsync(new SmartTableParam(), reader.Id);
        // Assert.Single both checks that the feed holds exactly one post and returns it.
        var item = Assert.Single(feed.Items);
        Assert.Equal(postId, item.Id);
        Assert.False(item.IsRead);
        // The author shown is the publisher's FullName, not the tagged UserName.
        Assert.Equal("Nguyễn Hạnh", item.AuthorName);
        var detail = await services.Reader.GetByIdAsync(postId, reader.Id);
        // The published detail carries exactly the one block saved in DraftAsync.
        Assert.Contains("Nghỉ từ 28 Tết.", Assert.Single(detail!.Blocks).Payload);

        // The outsider's agency is outside the audience, so the feed is empty and GetByIdAsync
        // returns null instead of the post.
        Assert.Empty((await services.Reader.FeedAsync(new SmartTableParam(), outsider.Id)).Items);
        Assert.Null(await services.Reader.GetByIdAsync(postId, outsider.Id));

        // Reads the audience rows that the admin service stored, straight from the context.
        var audiences = context.Set<InternalNewsAudience>().Where(a => a.PostId == postId).ToList();
        var recipients = await services.Admin.ResolveRecipientsAsync(InternalNewsAudienceScope.StaffOnly, audiences);
        // Both office members are expected in ascending Id order, the publisher included, and the
        // outsider is excluded.
        Assert.Equal(new[] { publisher.Id, reader.Id }.Order(), recipients);

        // After MarkReadAsync the unread count is 0 again for the reader.
        await services.Reader.MarkReadAsync(postId, reader.Id, reader.UserName!);
        Assert.Equal(0, await services.Reader.UnreadCountAsync(reader.Id));
    }

    [Fact]
    public async Task A_staff_only_post_takes_a_company_staff_receiver_and_refuses_a_franchise_one()
    {
        await using var context = database.CreateContext();
        var (_, publisher, reader, _) = await SeedAsync(context);
        // The post-office agency and its AgencyUser stand in for a franchise receiver, as opposed
        // to company staff. The name reuses the reader's tagged UserName to stay unique.
        var postOffice = new Agency { Name = "Bưu cục NQ " + reader.UserName, AgencyType = AgencyType.PostOffice };
        context.Add(postOffice);
        await context.SaveChangesAsync();
        var agencyStaff = new User
        {
            UserName = "nq." + reader.UserName, NormalizedUserName = ("nq." + reader.UserName).ToUpperInvariant(),
            FullName = "Võ Hoa", UserType = UserType.AgencyUser, AgencyId = postOffice.Id
        };
        context.Add(agencyStaff);
        await context.SaveChangesAsync();
        var services = Build(context);
        var actor = new InternalNewsActor(publisher.Id, publisher.UserName!);
        // Builds a staff-only post addressed to a single user by User audience.
        InternalNewsPostModel To(User receiver) => new()
        {
            Title = "Họp giao ban", Kind = InternalNewsKind.Notice, AudienceScope = InternalNewsAudienceScope.StaffOnly,
            Audiences = [new InternalNewsAudienceModel { Kind = InternalNewsAudienceKind.User, TargetId = receiver.Id }],
        };

        var taken = await services.Admin.CreateOrUpdateAsync(To(reader), actor);
        Assert.True(taken.Result == Lada.Framework.DTO.Result.Success, taken.Message);
        // A staff-only post addressed to an AgencyUser is rejected as Invalid, and the message
        // names that user by FullName.
        var refused = await services.Admin.CreateOrUpdateAsync(To(agencyStaff), actor);
        Assert.Equal(Lada.Framework.DTO.Result.Invalid, refused.Result);
        Assert.Contains("Võ Hoa", refused.Message);
    }

    [Fact]
    public async Task Publishing_a_draft_changed_since_the_screen_opened_is_refused()
    {
        await using var context = database.CreateContext();
        var (office, publisher, reader, _) = await SeedAsync(context);
        var services = Build(context);
        var actor = new InternalNewsActor(publisher.Id, publisher.UserName!);
        var postId = await DraftAsync(services, office, actor);

        // Sends a version string that does not match the draft's current one, as a stale screen
        // would.
        var result = await services.Admin.PublishAsync(postId,
            new InternalNewsPublishModel { ExpectedDraftVersion = "ban-soan-cu" }, actor);

        // The refusal is flagged by DraftChanged, and the reader's feed stays empty, so nothing
        // was published.
        Assert.True(result.DraftChanged);
        Assert.Empty((await services.Reader.FeedAsync(new SmartTableParam(), reader.Id)).Items);
        // Reads the draft's current DraftVersion, and publishing with it then succeeds.
        var current = (await services.Admin.GetAsync(postId, actor))!;
        var again = await services.Admin.PublishAsync(postId,
            new InternalNewsPublishModel { ExpectedDraftVersion = current.DraftVersion }, actor);
        Assert.True(again.Result == Lada.Framework.DTO.Result.Success, again.Message);
    }
}

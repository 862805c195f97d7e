/*
 * Calls ContentArticleService.CreateDraft directly against the shared Postgres database, seeding
 * topics and articles first. Each test checks the ErrorCode and the Extra values returned when a
 * draft is refused.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;

namespace Soldevel.BackEnd.Tests.ContentStore;

/// <summary>
/// What ContentArticleService.CreateDraft refuses before any content check runs: one article a
/// topic, a slug used once, a topic that exists.
/// </summary>
[Collection(PostgresCollection.Name)]
public class ContentArticleDraftTests(PostgresDatabase database)
{
    // The content gates, validators, renderer and image kit run only after these checks pass.
    private static ContentArticleService Service(LadaDbContext context) => new(
        new Repository<ContentArticle>(context), new Repository<ContentTopic>(context), new Repository<ContentImage>(context),
        new Repository<ContentArticleVersion>(context), new Repository<ContentAuthor>(context), new Repository<ContentAuditLog>(context),
        new Repository<UrlRecord>(context), null!, null!, null!, null!, null!, null!, NullLogger<ContentArticleService>.Instance);

    /// <summary>
    /// The acting user for every draft; the tests never check who is recorded.
    /// </summary>
    private static ContentActor Actor => new() { UserId = 5, UserName = "bien-tap" };

    private static async Task<ContentTopic> SeedTopicAsync(LadaDbContext context, string code)
    {
        // A queued topic in week 7; each test passes its own code so topics do not clash in the
        // shared database.
        var topic = new ContentTopic { TopicCode = code, WeekNo = 7, Title = "Gửi xe máy đi tỉnh", PageType = ContentPageType.Pillar, Status = ContentTopicStatus.Queued };
        context.Add(topic);
        await context.SaveChangesAsync();
        return topic;
    }

    private static async Task<ContentArticle> SeedArticleAsync(LadaDbContext context, ContentTopic topic, string slug)
    {
        // An existing DRAFT article tied to the topic by both its id and its code, holding the
        // given slug.
        var article = new ContentArticle { TopicId = topic.Id, TopicCode = topic.TopicCode, Slug = slug, Title = "Bài đã có", Status = ContentArticleStatus.DRAFT };
        context.Add(article);
        await context.SaveChangesAsync();
        return article;
    }

    /// <summary>
    /// A well-formed draft for the given topic code and slug, so a refusal comes from the topic or
    /// slug checks rather than from missing fields.
    /// </summary>
    private static ContentArticleModel Draft(string topicCode, string slug) => new()
    {
        TopicCode = topicCode,
        Slug = slug,
        Title = "Gửi xe máy đi tỉnh an toàn",
        AltTitles = ["Cách gửi xe máy đi tỉnh", "Gửi xe máy liên tỉnh cần gì"],
        MetaDescription = "Những điều cần biết khi gửi xe máy đi tỉnh: giấy tờ, đóng gói, cước và thời gian.",
        SearchIntent = ContentSearchIntent.Informational,
        PrimaryKeyword = "gửi xe máy đi tỉnh",
        Brief = new ContentArticleBriefModel { PillarLink = "/dich-vu/gui-xe-may", LateralLinks = ["/cuoc-xe-may", "/dong-goi-xe-may"] },
        BodyMarkdown = "## Giấy tờ cần mang\n\nĐăng ký xe và căn cước.",
        Images = [new ContentImageModel { OrderNo = 1, Role = ContentImageRole.ThumbnailOg, Decision = ContentImageDecision.RealPhoto }],
        SelfScore = new ContentSelfScoreModel(),
        DraftedBy = "bien-tap",
    };

    [Fact]
    public async Task A_topic_that_already_has_an_article_takes_no_second_draft()
    {
        await using var context = database.CreateContext();
        var topic = await SeedTopicAsync(context, "W7-03");
        var existing = await SeedArticleAsync(context, topic, "gui-xe-may-di-tinh-cu");

        // The new slug is free, so only the one-article-per-topic rule can refuse it.
        var result = await Service(context).CreateDraft(Draft("W7-03", "gui-xe-may-di-tinh-moi"), Actor);

        Assert.False(result.Success, result.Message);
        Assert.Equal("ALREADY_EXISTS", result.ErrorCode);
        // Extra["ArticleId"] gives the id of the article that already holds the topic.
        Assert.Equal(existing.Id, result.Extra["ArticleId"]);
    }

    [Fact]
    public async Task A_slug_in_use_is_refused_with_a_free_suggestion_and_an_unknown_topic_is_named()
    {
        await using var context = database.CreateContext();
        var other = await SeedTopicAsync(context, "W7-04");
        await SeedArticleAsync(context, other, "gui-xe-may-ha-noi");
        await SeedTopicAsync(context, "W7-05");
        var service = Service(context);

        // W7-05 has no article, but the slug belongs to W7-04's article, so the slug rule refuses
        // it.
        var taken = await service.CreateDraft(Draft("W7-05", "gui-xe-may-ha-noi"), Actor);
        Assert.Equal("SLUG_TAKEN", taken.ErrorCode);
        // The suggestion comes back as a string in Extra.
        var suggestion = Assert.IsType<string>(taken.Extra["Suggestion"]);
        Assert.NotEqual("gui-xe-may-ha-noi", suggestion);
        // The suggestion starts with the taken slug and differs from it, so something is added on
        // the end.
        Assert.StartsWith("gui-xe-may-ha-noi", suggestion);

        // The slug is free and the topic code exists nowhere, so the code returned is
        // TOPIC_NOT_FOUND.
        var unknown = await service.CreateDraft(Draft("W7-99", "gui-xe-may-moi"), Actor);
        Assert.Equal("TOPIC_NOT_FOUND", unknown.ErrorCode);
    }
}

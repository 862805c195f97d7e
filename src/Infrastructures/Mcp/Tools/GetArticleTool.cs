/*
 * Looks up one article for the get_article MCP tool by the first usable key among a positive id, a
 * topic code and a slug. It can then strip the body, images and self-score from the result before
 * returning it. Id and topic code go straight through IContentArticleService. A slug is first
 * resolved to an id with a direct repository query and then fetched through the same GetById call,
 * so every key yields the same detail shape.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Tools;

/// <summary>
/// input của <see cref="GetArticleTool"/>: tra bài theo id / topic_code / slug.
/// </summary>
public sealed class GetArticleInput
{
    /// <summary>
    /// Takes priority over the other keys, but only when above zero; 0 or a negative value falls
    /// through to topic_code.
    /// </summary>
    public int? ArticleId { get; init; }

    public string? TopicCode { get; init; }

    public string? Slug { get; init; }

    /// <summary>Trả kèm toàn bộ thân bài Markdown. Tắt khi chỉ cần trạng thái để tiết kiệm ngữ cảnh.</summary>
    public bool IncludeBody { get; init; } = true;

    public bool IncludeImages { get; init; } = true;

    /// <summary>Trả kèm phiếu tự chấm. Tắt khi chỉ cần trạng thái để tiết kiệm ngữ cảnh.</summary>
    public bool IncludeScore { get; init; } = true;
}

/// <summary>Tool đọc một bài. Tra lần lượt theo id → topic_code → slug.</summary>
public sealed class GetArticleTool() : ContentStoreMcpTool<GetArticleInput>(
    name: "get_article",
    title: "Đọc một bài",
    description:
        "Đọc bài đầy đủ theo article_id, topic_code hoặc slug: 4 phần đã parse, trạng thái, " +
        "phiên bản hiện tại (dùng cho expected_version) và bộ ảnh. Bật include_body=false khi chỉ cần " +
        "trạng thái để tiết kiệm ngữ cảnh. Cần role ContentStore.GetById, scope content:read.\n" +
        "EN: Get one article by id, topic code or slug.\n" +
        "Ví dụ: {\"topic_code\":\"W2-01\",\"include_body\":false}",
    anyOfRoles: ["ContentStore.GetById"],
    requiredScope: "content:read",
    isReadOnly: true,
    true)
{
    protected override async Task<McpToolOutcome> ExecuteAsync(
        GetArticleInput input, ContentActor actor, IServiceProvider services, CancellationToken cancellationToken)
    {
        var svc = services.GetRequiredService<IContentArticleService>();

        ContentArticleDetailModel? detail;
        // The `is > 0` pattern is false for null as well, so a missing id and a zero id take the
        // same path.
        if (input.ArticleId is > 0)
        {
            detail = await svc.GetById(input.ArticleId.Value);
        }
        else if (!string.IsNullOrWhiteSpace(input.TopicCode))
        {
            // Topic codes are matched in upper case after trimming, so " w2-01 " is looked up as
            // "W2-01".
            detail = await svc.GetByTopicCode(input.TopicCode.Trim().ToUpperInvariant());
        }
        else if (!string.IsNullOrWhiteSpace(input.Slug))
        {
            // Slugs are compared exactly after trimming and lower-casing, so mixed-case input
            // still matches a lower-case stored slug.
            var slug = input.Slug.Trim().ToLowerInvariant();
            // Projects only Id; when no row matches, FirstOrDefaultAsync yields 0, which the check
            // below treats as not found.
            var id = await services.GetRequiredService<IRepository<ContentArticle>>().Query()
                .Where(a => a.Slug == slug)
                .Select(a => a.Id)
                .FirstOrDefaultAsync(cancellationToken);
            detail = id > 0 ? await svc.GetById(id) : null;
        }
        else
        {
            // Reached only when the id is not positive and both text keys are null or whitespace.
            return McpToolOutcome.Fail(
                "VALIDATION_ERROR",
                "Cần một trong ba: article_id, topic_code hoặc slug");
        }

        if (detail is null)
        {
            return McpToolOutcome.Fail("ARTICLE_NOT_FOUND", "Không có bài với khoá đã gửi");
        }

        // Stripping happens on the returned object after the lookup; images become an empty list,
        // not null, while body and score become null.
        if (!input.IncludeBody) detail.BodyMarkdown = null;
        if (!input.IncludeImages) detail.Images = [];
        if (!input.IncludeScore) detail.SelfScore = null;

        return McpToolOutcome.Ok(detail);
    }
}

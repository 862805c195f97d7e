/*
 * Exposes the content store's topic queue, articles, run log, slugs, service pages and author
 * profiles as MCP tools. Each tool is a sealed subclass of ContentStoreMcpTool that hands its wire
 * name, Vietnamese title, usage text, roles, scope and two flags to the base constructor, and
 * overrides ExecuteAsync. ExecuteAsync resolves its service from the per-call IServiceProvider,
 * normalises or rejects bad input where needed, calls the service with the ContentActor when it
 * needs one, and wraps the result with McpToolOutcome.Ok, Fail or From. The listing, lookup and
 * preview tools require scope content:read, while the tools that create or change records require
 * content:write. ContentStoreMcpTools.All collects the tools into the list handed to the server.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Server;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Tools;

/// <summary>
/// Returns one page of topics from the service plus a separate count of queued topics, so the agent
/// sees how much queue is left even when it asked for another status or a small limit.
/// </summary>
public sealed class ListTopicsTool()
    : ContentStoreMcpTool<ContentTopicListRequest>(
        "list_topics",
        "Danh sách đề bài",
        "Lấy đề bài trong hàng đợi theo trạng thái (mặc định queued = chờ nháp), theo thứ tự sort_order; kèm queued_remaining = số đề còn chờ. " +
        "Dùng đầu mỗi lượt viết: lấy 5 đề queued, bỏ nhánh chưa mở bán bằng exclude_l2. " +
        "Cần role ContentStore.Search, scope content:read.\n" +
        "EN: List topic queue (default status queued) ordered by sort_order, with remaining count.\n" +
        "Ví dụ: {\"status\":\"queued\",\"limit\":5,\"exclude_l2\":[\"F2\"]}",
        new[] { "ContentStore.Search" }, "content:read", true, true)
{
    protected override async Task<McpToolOutcome> ExecuteAsync(
        ContentTopicListRequest input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        var service = services.GetRequiredService<IContentTopicService>();
        // The list comes from the service with the tool's own default status (queued), which the
        // service's default (unused) is not; total is just the size of this returned page, not a
        // count of all matches.
        input.Status ??= ContentTopicStatus.Queued;
        var topics = await service.List(input);
        var repo = services.GetRequiredService<IRepository<ContentTopic>>();
        // Counted directly on the repository with no filter but status, so exclude_l2 and limit do
        // not shrink it: 5 topics returned while 12 are queued gives queued_remaining 12. In this
        // method only this query receives the cancellation token.
        var remaining = await repo.Query().CountAsync(t => t.Status == ContentTopicStatus.Queued, cancellationToken);
        return McpToolOutcome.Ok(new { topics, queued_remaining = remaining, total = topics.Count });
    }
}

/// <summary>
/// Wrapper that puts the rows under a topics array in the tool's JSON arguments; it starts empty,
/// so an omitted array still yields a list.
/// </summary>
public sealed class CreateTopicsInput
{
    public List<ContentTopicModel> Topics { get; set; } = [];
}

public sealed class CreateTopicsTool()
    : ContentStoreMcpTool<CreateTopicsInput>(
        "create_topics",
        "Thêm đề bài vào hàng đợi",
        "Thêm nhiều đề bài một lần (khi hàng đợi còn dưới 10 đề, bổ sung 25 đề tuần kế). " +
        "Server từ chối mã trùng từng dòng (data.rejected[]) và cảnh báo tiêu đề trùng ≥ 85% với đề/bài đã có; week_no suy từ mã nếu bỏ trống. " +
        "Cần role ContentStore.Draft, scope content:write.\n" +
        "EN: Bulk-create topics; duplicates are rejected per row, near-duplicate titles only warned.\n" +
        "Ví dụ: {\"topics\":[{\"topic_code\":\"W5-01\",\"category_l2\":\"A2\",\"title\":\"…\",\"page_type\":\"blog_howto\"}]}",
        new[] { "ContentStore.Draft" }, "content:write", false, false)
{
    protected override async Task<McpToolOutcome> ExecuteAsync(
        CreateTopicsInput input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        var service = services.GetRequiredService<IContentTopicService>();
        // An explicit JSON null for topics becomes an empty list before the service sees it, and
        // the service result is passed whole to McpToolOutcome.From.
        var result = await service.Create(input.Topics ?? [], actor);
        return McpToolOutcome.From(result);
    }
}

/// <summary>
/// Adds no checks of its own, so any rule tied to the target status, such as the article_id the
/// description asks for with drafted, is left to UpdateStatus.
/// </summary>
public sealed class UpdateTopicStatusTool()
    : ContentStoreMcpTool<ContentTopicStatusModel>(
        "update_topic_status",
        "Đổi trạng thái đề bài",
        "Đổi trạng thái một đề: queued / drafted / blocked / dropped. drafted bắt buộc kèm article_id (create_article_draft đã tự chuyển drafted — chỉ dùng tool này khi chặn/bỏ đề hoặc mở lại). " +
        "Cần role ContentStore.Draft, scope content:write.\n" +
        "EN: Set topic status; 'drafted' requires article_id.\n" +
        "Ví dụ: {\"topic_code\":\"W2-07\",\"status\":\"blocked\",\"notes\":\"chờ số liệu tuyến\"}",
        new[] { "ContentStore.Draft" }, "content:write", false, true)
{
    protected override async Task<McpToolOutcome> ExecuteAsync(
        ContentTopicStatusModel input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        var service = services.GetRequiredService<IContentTopicService>();
        var result = await service.UpdateStatus(input, actor);
        return McpToolOutcome.From(result);
    }
}

/// <summary>
/// Filter and paging arguments for list_articles. Null or blank filters are dropped, and the
/// defaults of 20 and 1 also apply when the caller sends zero or a negative number.
/// </summary>
public sealed class ListArticlesInput
{
    public ContentArticleStatus? Status { get; set; }

    public string? CategoryL2 { get; set; }

    public ContentPageType? PageType { get; set; }

    public int? WeekNo { get; set; }

    public string? Keyword { get; set; }

    public string? DraftedBy { get; set; }

    public int Limit { get; set; } = 20;

    public int Page { get; set; } = 1;
}

/// <summary>
/// Slim row per article, without body text, copied field by field from ContentArticleItem;
/// UpdatedAt takes the item's UpdatedTime.
/// </summary>
public sealed class ListArticlesRow
{
    public int ArticleId { get; set; }

    public string? TopicCode { get; set; }

    public string? Title { get; set; }

    public string? Slug { get; set; }

    public ContentArticleStatus Status { get; set; }

    public string? StatusReason { get; set; }

    public int SelfScoreTotal { get; set; }

    public int CurrentVersionNo { get; set; }

    public DateTimeOffset? UpdatedAt { get; set; }
}

public sealed class ListArticlesTool()
    : ContentStoreMcpTool<ListArticlesInput>(
        "list_articles",
        "Danh sách bài trong kho",
        "Liệt kê bài đã có trong kho theo bộ lọc (status, category_l2, page_type, week_no, keyword, drafted_by), mới sửa lên trước; mỗi dòng chỉ có article_id, topic_code, title, slug, status, status_reason, self_score_total, current_version_no, updated_at — KHÔNG có thân bài, muốn đọc bài thì gọi get_article. " +
        "limit mặc định 20, tối đa 50; còn nữa thì tăng page (trả kèm total).\n" +
        "CÔNG DỤNG CHÍNH — hàng đợi viết lại: gọi status=needs_rewrite để lấy các bài người duyệt đã đánh dấu, đọc status_reason của từng dòng để biết phải sửa gì, rồi get_article → update_article → append_run_log. " +
        "Cần role ContentStore.Search, scope content:read.\n" +
        "EN: List stored articles by filter; main use is the rewrite queue (status=needs_rewrite, read status_reason).\n" +
        "Ví dụ: {\"status\":\"needs_rewrite\",\"limit\":20}",
        new[] { "ContentStore.Search" }, "content:read", true, true)
{
    // Largest page size; a larger requested limit is cut to this and a warning is added to the
    // outcome.
    private const int LimitToiDa = 50;

    protected override async Task<McpToolOutcome> ExecuteAsync(
        ListArticlesInput input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // Builds the SmartTable filter key by key, so only filters the caller set are sent. Enums
        // go in as their integer values and strings are trimmed; a blank string filter is left out
        // rather than matched as empty.
        var predicate = new JObject();
        if (input.Status.HasValue)
            predicate["Status"] = (int)input.Status.Value;
        if (input.PageType.HasValue)
            predicate["PageType"] = (int)input.PageType.Value;
        if (input.WeekNo.HasValue)
            predicate["WeekNo"] = input.WeekNo.Value;
        if (!string.IsNullOrWhiteSpace(input.CategoryL2))
            predicate["CategoryL2"] = input.CategoryL2.Trim();
        if (!string.IsNullOrWhiteSpace(input.Keyword))
            predicate["Keyword"] = input.Keyword.Trim();
        if (!string.IsNullOrWhiteSpace(input.DraftedBy))
            predicate["DraftedBy"] = input.DraftedBy.Trim();

        // Zero or negative limit falls back to 20 and anything above 50 is clamped: limit 80
        // becomes 50 and limit -3 becomes 20. A page below 1 becomes 1.
        var limit = input.Limit <= 0 ? 20 : Math.Min(input.Limit, LimitToiDa);
        var page = input.Page <= 0 ? 1 : input.Page;

        var service = services.GetRequiredService<IContentArticleService>();
        // Reverse on UpdatedTime puts the most recently updated articles first; the cleaned page
        // and limit become PageIndex and PageSize.
        var result = await service.Search(new SmartTableParam
        {
            Search = new Search { PredicateObject = predicate },
            Pagination = new Pagination { PageIndex = page, PageSize = limit },
            Sort = new Sort { Predicate = "UpdatedTime", Reverse = true }
        });

        // A null Items is treated as an empty page, so the call returns zero rows instead of
        // throwing.
        var rows = (result.Items ?? Enumerable.Empty<ContentArticleItem>())
            .Select(a => new ListArticlesRow
            {
                ArticleId = a.Id,
                TopicCode = a.TopicCode,
                Title = a.Title,
                Slug = a.Slug,
                Status = a.Status,
                StatusReason = a.StatusReason,
                SelfScoreTotal = a.SelfScoreTotal,
                CurrentVersionNo = a.CurrentVersionNo,
                UpdatedAt = a.UpdatedTime
            })
            .ToList();

        // The effective page and limit are echoed so the caller can see a clamp; count is this
        // page's rows, while total is the service's TotalRecord.
        var outcome = McpToolOutcome.Ok(new
        {
            items = rows,
            count = rows.Count,
            total = (int)result.TotalRecord,
            page,
            limit
        });
        // Compared against the raw input, so only a too-large limit warns; a zero or negative
        // limit is replaced with 20 without a warning.
        if (input.Limit > LimitToiDa)
            outcome.Warnings.Add($"limit {input.Limit} vượt trần {LimitToiDa} — đã hạ xuống {LimitToiDa}, phần còn lại lấy bằng page");
        return outcome;
    }
}

public sealed class AppendRunLogTool()
    : ContentStoreMcpTool<ContentRunLogModel>(
        "append_run_log",
        "Ghi nhật ký lượt chạy",
        "Ghi một dòng nhật ký cuối mỗi lượt viết: các mã đề đã nháp, điểm tự chấm từng bài (0..100), tổng ảnh theo cách tạo, ghi chú, triggered_by. run_date mặc định hôm nay (giờ Việt Nam). placeholders_total là di sản của cơ chế ô chờ đã bỏ — bỏ trống. " +
        "Cần role ContentStore.Draft, scope content:write.\n" +
        "EN: Append a run log entry for this drafting session.\n" +
        "Ví dụ: {\"topic_codes\":[\"W2-01\",\"W2-02\"],\"scores\":[84,79],\"notes\":\"2 bài, W2-03 vướng cổng chặn\",\"triggered_by\":\"claude-cowork\"}",
        new[] { "ContentStore.Draft" }, "content:write", false, false)
{
    protected override async Task<McpToolOutcome> ExecuteAsync(
        ContentRunLogModel input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        var service = services.GetRequiredService<IContentRunLogService>();
        var result = await service.Append(input, actor);
        return McpToolOutcome.From(result);
    }
}

public sealed class CheckSlugInput
{
    public string Slug { get; set; } = string.Empty;
}

public sealed class CheckSlugTool()
    : ContentStoreMcpTool<CheckSlugInput>(
        "check_slug",
        "Kiểm tra slug còn trống",
        "Kiểm slug có trống không, nhìn cả bài trong kho lẫn URL của website (kể cả bài CMS đã xoá mềm — slug đó vẫn coi là bận); trả available, taken_by và suggestion dạng slug-2 khi bận. " +
        "Gọi trước create_article_draft. " +
        "Cần role ContentStore.Search, scope content:read.\n" +
        "EN: Check slug availability against the content store and the live site's URL table.\n" +
        "Ví dụ: {\"slug\":\"gui-hang-di-tinh-bao-nhieu-tien\"}",
        new[] { "ContentStore.Search" }, "content:read", true, true)
{
    protected override async Task<McpToolOutcome> ExecuteAsync(
        CheckSlugInput input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // A blank or whitespace slug fails with VALIDATION_ERROR before the service is resolved;
        // otherwise the slug is trimmed but its case is left as sent.
        if (string.IsNullOrWhiteSpace(input.Slug))
            return McpToolOutcome.Fail("VALIDATION_ERROR", "slug không được rỗng");

        var service = services.GetRequiredService<IContentArticleService>();
        var result = await service.CheckSlug(input.Slug.Trim());
        // Whatever CheckSlug returns is wrapped in Ok unchanged.
        return McpToolOutcome.Ok(result);
    }
}

public sealed class RenderArticleInput
{
    public int ArticleId { get; set; }

    public string Format { get; set; } = "html";
}

public sealed class RenderArticleTool()
    : ContentStoreMcpTool<RenderArticleInput>(
        "render_article",
        "Xem trước bài",
        "Dựng bài thành HTML (mặc định) hoặc Markdown đúng như đang lưu trong kho, FAQ nối cuối; kèm h2_count, faq_count, HTML đã lọc thẻ/scheme nguy hiểm. " +
        "Lưu ý: bản này giữ nguyên [[CẦN …]] nếu bài còn sót, còn bản đăng lên website thì bị xoá những chỗ đó — muốn xem đúng thứ độc giả thấy thì soát thử ở màn xuất bản. " +
        "Cần role ContentStore.GetById, scope content:read.\n" +
        "EN: Render article to HTML/Markdown for preview.\n" +
        "Ví dụ: {\"article_id\":31,\"format\":\"markdown\"}",
        new[] { "ContentStore.GetById" }, "content:read", true, true)
{
    protected override async Task<McpToolOutcome> ExecuteAsync(
        RenderArticleInput input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // Ids of zero or below fail early, so the default 0 left by an omitted article_id never
        // reaches the service.
        if (input.ArticleId <= 0)
            return McpToolOutcome.Fail("VALIDATION_ERROR", "article_id phải > 0");

        var service = services.GetRequiredService<IContentArticleService>();
        // Null or blank format becomes html and " Markdown " becomes markdown; any other value is
        // passed on lowercased, without a check here.
        var result = await service.Render(input.ArticleId,
            string.IsNullOrWhiteSpace(input.Format) ? "html" : input.Format.Trim().ToLowerInvariant());
        // A null from Render is reported as ARTICLE_NOT_FOUND with the requested id.
        if (result is null)
            return McpToolOutcome.Fail("ARTICLE_NOT_FOUND", $"Không có bài #{input.ArticleId}");
        return McpToolOutcome.From(result);
    }
}

/// <summary>
/// Takes no arguments and returns every page the service lists, with total equal to that list's
/// size.
/// </summary>
public sealed class ListServicePagesTool()
    : ContentStoreMcpTool<McpEmptyInput>(
        "list_service_pages",
        "Danh sách trang dịch vụ",
        "Trả các trang dịch vụ đang sống trên website (url_path dạng /dich-vu/…, nhãn, tuyến đi/đến, loại). " +
        "Dùng để đặt pillar_link / lateral_links / internal_links — KHÔNG tự bịa URL. Không có tham số. " +
        "Cần role ContentStore.Search, scope content:read.\n" +
        "EN: List live /dich-vu service pages to link to (never invent URLs).\n" +
        "Ví dụ: {}",
        new[] { "ContentStore.Search" }, "content:read", true, true)
{
    protected override async Task<McpToolOutcome> ExecuteAsync(
        McpEmptyInput input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        var service = services.GetRequiredService<IContentServicePageService>();
        var pages = await service.List();
        return McpToolOutcome.Ok(new { pages, total = pages.Count });
    }
}

/// <summary>
/// Forwards the request to the author service unchanged, so any role_title, active-only or limit
/// handling happens there; total is the count of items returned.
/// </summary>
public sealed class ListPeopleTool()
    : ContentStoreMcpTool<ContentAuthorListRequest>(
        "list_people",
        "Danh sách tác giả / người kiểm tra",
        "Danh sách hồ sơ tác giả và người kiểm tra (E-E-A-T) để gán byline; lọc theo role_title (chứa chuỗi), mặc định chỉ người còn hoạt động. " +
        "Cần role ContentStore.Search, scope content:read.\n" +
        "EN: List author/checker profiles.\n" +
        "Ví dụ: {\"role_title\":\"điều phối\",\"limit\":20}",
        new[] { "ContentStore.Search" }, "content:read", true, true)
{
    protected override async Task<McpToolOutcome> ExecuteAsync(
        ContentAuthorListRequest input,
        ContentActor actor,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        var service = services.GetRequiredService<IContentAuthorService>();
        var items = await service.List(input);
        return McpToolOutcome.Ok(new { items, total = items.Count });
    }
}

/// <summary>
/// Registry of the 13 content-store tools. Each call to All builds new instances, and the array
/// order is the order the list presents them in.
/// </summary>
public static class ContentStoreMcpTools
{
    public static IReadOnlyList<McpServerTool> All()
    {
        return new McpServerTool[]
        {
            new ListTopicsTool(),
            new CreateTopicsTool(),
            new UpdateTopicStatusTool(),
            new CreateArticleDraftTool(),
            new UpdateArticleTool(),
            new ListArticlesTool(),
            new GetArticleTool(),
            new SetArticleStatusTool(),
            new AppendRunLogTool(),
            new CheckSlugTool(),
            new ListServicePagesTool(),
            new ListPeopleTool(),
            new RenderArticleTool()
        };
    }
}

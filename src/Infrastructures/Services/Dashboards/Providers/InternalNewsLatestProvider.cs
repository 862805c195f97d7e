using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Services.InternalNews;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Bài nội bộ mới nhất: N bài gần nhất + số bài chưa đọc.
///
/// Mỗi bài link thẳng tới /bang-tin/{id}. Bài được đăng lại dùng RepublishedAt làm ngày
/// publish biểu kiến. Không nhận param đầu vào TimeRange vì đây là "có gì mới",
/// không phải theo dõi trong khoảng.
/// </summary>
public class InternalNewsLatestProvider : IWidgetDataProvider
{
    public const string WidgetCode = "internal-news.latest";
    public const string FeedUrl = "/bang-tin";
    public const int MinTopN = 3;
    public const int MaxTopN = 10;
    public const int DefaultTopN = 5;

    private readonly IInternalNewsService _news;

    public InternalNewsLatestProvider(IInternalNewsService news)
    {
        _news = news;
    }

    public string Code => WidgetCode;

    public async Task<object?> GetDataAsync(WidgetDataContext context)
    {
        // TopN is clamped to 3..10; it also sets the page size, so the feed returns at most that
        // many posts.
        var topN = Math.Clamp(context.Settings.GetInt("TopN", DefaultTopN), MinTopN, MaxTopN);

        // Lấy N bài đầu của feed, xếp theo PublishedAt giảm dần.
        var feed = await _news.FeedAsync(new SmartTableParam
        {
            Pagination = new Pagination { PageIndex = 1, PageSize = topN },
            Sort = new Lada.Framework.DTO.SmartTable.Sort { Predicate = nameof(DTO.Items.InternalNews.InternalNewsFeedItem.PublishedAt), Reverse = true },
            Search = new Search(),
        }, context.UserId);

        // The unread count is queried separately and covers the whole feed, not only the posts
        // shown.
        var unread = await _news.UnreadCountAsync(context.UserId);

        return new
        {
            columns = new object[]
            {
                new { field = nameof(DTO.Items.InternalNews.InternalNewsFeedItem.Title), displayName = "Bài", type = "text" },
                new { field = "PostedAt", displayName = "Ngày đăng", type = "date" },
            },
            rows = (feed.Items ?? Enumerable.Empty<DTO.Items.InternalNews.InternalNewsFeedItem>())
                .Select(x => new
                {
                    x.Id,
                    x.Title,
                    x.Kind,
                    x.KindName,
                    x.IsImportant,
                    x.IsPinned,
                    x.IsRead,
                    requiresAck = x.RequireAcknowledgement && !x.IsAcknowledged,
                    // RepublishedAt (nếu có) thay vai PublishedAt làm ngày publish biểu kiến.
                    postedAt = x.RepublishedAt ?? x.PublishedAt,
                    url = $"{FeedUrl}/{x.Id}",
                })
                .ToList(),
            total = feed.TotalRecord,
            viewAllUrl = FeedUrl,
            meta = new { unreadCount = unread },
        };
    }
}

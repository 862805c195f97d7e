/*
 * Declares the reader side of internal news for a user id: a paged feed, post detail, marking read
 * or acknowledging, an unread count and a navigation item. The marking calls and NavAsync also
 * take the user name.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public interface IInternalNewsService
{
    Task<SmartTableResult<InternalNewsFeedItem>> FeedAsync(SmartTableParam param, int userId);

    Task<InternalNewsDetailItem> GetByIdAsync(int postId, int userId);

    Task<InternalNewsResult> MarkReadAsync(int postId, int userId, string userName);

    Task<InternalNewsResult> AcknowledgeAsync(int postId, int userId, string userName);

    Task<int> UnreadCountAsync(int userId);

    Task<DTO.Items.InternalNews.InternalNewsNavItem> NavAsync(int userId, string userName);
}

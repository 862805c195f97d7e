using System.Threading;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Outbox thông báo URL cho các công cụ tìm kiếm: tạo bản ghi
/// SearchUrlNotification để xử lý sau.
/// </summary>
public interface ISearchNotificationOutbox
{
    /// <summary>Enqueue theo JobPost.</summary>
    Task<SearchUrlNotification> EnqueueJobPostAsync(
        JobPost jobPost,
        SearchNotificationType type,
        CancellationToken cancellationToken = default);

    /// <summary>Enqueue theo URL bất kỳ.</summary>
    Task<SearchUrlNotification> EnqueueAsync(
        string url,
        SearchNotificationType type,
        CancellationToken cancellationToken = default);
}

using System.Threading;
using System.Threading.Tasks;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Client gửi thông báo URL tới công cụ tìm kiếm.
/// </summary>
public interface ISearchIndexingClient
{
    /// <summary>
    /// Identifies the engine that receives URL notifications, so that each engine has its own
    /// client.
    /// </summary>
    SearchEngine Engine { get; }

    /// <summary>Gửi thông báo URL.</summary>
    Task<SearchApiResult<string>> PublishAsync(
        string url,
        SearchNotificationType type,
        CancellationToken cancellationToken = default);
}

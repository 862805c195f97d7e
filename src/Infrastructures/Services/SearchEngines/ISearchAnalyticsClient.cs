using System.Threading;
using System.Threading.Tasks;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Client riêng cho Search Analytics API của từng engine.
/// </summary>
public interface ISearchAnalyticsClient
{
    /// <summary>
    /// Identifies the engine this client queries, so that one implementation per engine can be
    /// chosen.
    /// </summary>
    SearchEngine Engine { get; }

    /// <summary>
    /// Gọi 1 trang kết quả Search Analytics.
    /// </summary>
    Task<SearchApiResult<SearchAnalyticsPage>> QueryAsync(
        SearchAnalyticsRequest request,
        CancellationToken cancellationToken = default);
}

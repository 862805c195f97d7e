/*
 * Holds one logged search-engine API call as a Guid-keyed entity: the engine and action called,
 * whether it succeeded, its status and error text, how long it took, and short request and
 * response summaries.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SearchEngines;

/// <summary>
/// One call to a search engine API, for quota and troubleshooting.
/// </summary>
public class SearchEngineApiLog : BaseEntityWithKey<Guid>
{
    public SearchEngine Engine { get; set; }
    public string? Action { get; set; }
    public string? Endpoint { get; set; }
    public string? Url { get; set; }
    public bool IsSuccess { get; set; }
    /// <summary>
    /// Null when no HTTP status is stored; IsSuccess still records the outcome.
    /// </summary>
    public int? HttpStatusCode { get; set; }
    public string? ErrorMessage { get; set; }
    public long DurationMs { get; set; }
    public string? RequestSummary { get; set; }
    public string? ResponseSummary { get; set; }
}

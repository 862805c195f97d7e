/*
 * Records one call to an advertising platform as a plain data row, with the request and response
 * kept as JSON text. The connection, account and entity ids are all nullable, so a logged call
 * need not touch any one of them.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>One call to an advertising platform: request, response, outcome and duration.</summary>
public class AdsSyncLog : BaseEntityWithKey<Guid>
{
    public int? AdsConnectionId { get; set; }
    public int? AdsAccountId { get; set; }
    public AdsPlatform Platform { get; set; }
    public AdsSyncDirection Direction { get; set; }
    public string Action { get; set; }
    public AdsEntityLevel? EntityLevel { get; set; }
    public Guid? EntityId { get; set; }
    public string? Endpoint { get; set; }
    public string? RequestJson { get; set; }
    public string? ResponseJson { get; set; }
    public int? HttpStatusCode { get; set; }
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public string? PlatformErrorCode { get; set; }
    public long DurationMs { get; set; }
    public int RecordCount { get; set; }
}

/*
 * Holds one record of an ads sync call: the connection and account, the entity touched, the
 * request and response payloads, the outcome with any error details, the timing and record count,
 * and the user who started it.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public class AdsSyncLogEntry
    {
        public int? AdsConnectionId { get; set; }
        public int? AdsAccountId { get; set; }
        /// <summary>
        /// Without explicit values, a new entry reads as a Facebook pull, because Platform and
        /// Direction start with these defaults.
        /// </summary>
        public AdsPlatform Platform { get; set; } = AdsPlatform.Facebook;
        public AdsSyncDirection Direction { get; set; } = AdsSyncDirection.Pull;
        public AdsEntityLevel? EntityLevel { get; set; }
        public Guid? EntityId { get; set; }
        public string Action { get; set; } = string.Empty;
        public string? Endpoint { get; set; }
        public string? RequestJson { get; set; }
        public string? ResponseJson { get; set; }
        public int? HttpStatusCode { get; set; }
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public string? PlatformErrorCode { get; set; }
        public long DurationMs { get; set; }
        public int RecordCount { get; set; }
        public int CreatedBy { get; set; }
        public string CreatedByUserName { get; set; } = string.Empty;
    }
}

/*
 * One URL redirect rule, with its hit statistics and optional computed flags.
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class UrlRedirectItem
    {
        public int Id { get; set; }
        /// <summary>
        /// FromPath and ToUrl default to empty strings, not null.
        /// </summary>
        public string FromPath { get; set; } = "";
        public string ToUrl { get; set; } = "";
        public int StatusCode { get; set; }
        public bool IsEnabled { get; set; }
        public string? Note { get; set; }
        public long HitCount { get; set; }
        public DateTimeOffset? LastHitAt { get; set; }

        /// <summary>
        /// DaysActive and ConflictsWithSitemap are nullable, so they can stay unset when not
        /// computed.
        /// </summary>
        public int? DaysActive { get; set; }

        public bool? ConflictsWithSitemap { get; set; }

        // Audit trail.
        public DateTimeOffset? CreatedTime { get; set; }
        public DateTimeOffset? UpdatedTime { get; set; }
        public string UpdatedByUserName { get; set; } = "";
    }
}

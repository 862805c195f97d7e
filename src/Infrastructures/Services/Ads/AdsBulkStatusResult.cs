using System;
using System.Collections.Generic;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Result of an ADs bulk status action. One item per campaign.
    /// </summary>
    public class AdsBulkStatusResult : BaseResult
    {
        public List<AdsBulkStatusItemResult> Items { get; set; } = new();

        /// <summary>
        /// Whole batch rejected before any per-campaign work.
        /// </summary>
        public bool Rejected { get; set; }

        /// <summary>
        /// The counts are recomputed from Items on each read, so they follow later edits to the
        /// list.
        /// </summary>
        public int SuccessCount => System.Linq.Enumerable.Count(Items, x => x.Outcome == AdsBulkStatusOutcome.Success);
        public int FailedCount => System.Linq.Enumerable.Count(Items, x => x.Outcome == AdsBulkStatusOutcome.Failed);
        public int SkippedCount => System.Linq.Enumerable.Count(Items, x => x.Outcome == AdsBulkStatusOutcome.Skipped);
    }

    /// <summary>
    /// One entry per campaign in a bulk action. A Rejected batch may carry none, leaving all counts
    /// at zero.
    /// </summary>
    public class AdsBulkStatusItemResult
    {
        public Guid CampaignId { get; set; }
        public string CampaignName { get; set; } = string.Empty;
        public AdsBulkStatusOutcome Outcome { get; set; }

        /// <summary>
        /// Vietnamese label of <see cref="Outcome"/> for display.
        /// </summary>
        public string OutcomeStr => Outcome switch
        {
            AdsBulkStatusOutcome.Success => "Thành công",
            AdsBulkStatusOutcome.Skipped => "Bỏ qua",
            _ => "Thất bại"
        };
        public string? Message { get; set; }

        /// <summary>
        /// Platform error code behind a Failed outcome.
        /// </summary>
        public string? PlatformErrorCode { get; set; }
    }
}

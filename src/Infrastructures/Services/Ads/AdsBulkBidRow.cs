using System;
using System.Collections.Generic;
using System.Linq;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

/// <summary>Outcome of a bulk bid change, or of its preview, with one row per selected item.</summary>
public class AdsBulkBidResult : BaseResult
{
    public bool IsPreview { get; set; }

    public bool Rejected { get; set; }

    public bool PlatformAccepted { get; set; }

    /// <summary>
    /// These counts are recomputed from Rows on every read, so they always match the rows as they
    /// are now.
    /// </summary>
    public int ChangedCount => Rows.Count(x => x.Outcome == AdsBulkBidOutcome.Changed);
    public int SkippedCount => Rows.Count(x => x.Outcome == AdsBulkBidOutcome.Skipped);
    public int FailedCount => Rows.Count(x => x.Outcome == AdsBulkBidOutcome.Failed);
    public int PlatformOnlyCount => Rows.Count(x => x.Outcome == AdsBulkBidOutcome.PlatformOnly);
    /// <summary>
    /// StaleBid is separate from Outcome, so a stale row is also counted in one of the four outcome
    /// counts.
    /// </summary>
    public int StaleCount => Rows.Count(x => x.StaleBid);

    public int PlatformCallCount { get; set; }

    public List<AdsBulkBidRow> Rows { get; set; } = [];

    public string? StrategyWarning { get; set; }
}

/// <summary>One selected item and what happened to it. Carries its own identity and names
/// so the result message never has to point back into the request.</summary>
public class AdsBulkBidRow
{
    public Guid EntityId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public string? GroupName { get; set; }
    /// <summary>
    /// Null means the item has no bid of its own. Relative operations skip such a row with
    /// InheritsBid.
    /// </summary>
    public decimal? OldBid { get; set; }
    /// <summary>
    /// This stays null for a row that was skipped or failed before a bid was computed.
    /// </summary>
    public decimal? NewBid { get; set; }
    /// "Đổi được" / "Bỏ qua" / "Thất bại" / "Đã đổi trên nền tảng" — the UI label of Outcome.
    public string OutcomeStr
    {
        // Failed and any outcome not listed here both show as "Thất bại".
        get => Outcome switch
        {
            AdsBulkBidOutcome.Changed      => "Đổi được",
            AdsBulkBidOutcome.Skipped      => "Bỏ qua",
            AdsBulkBidOutcome.PlatformOnly => "Đã đổi trên nền tảng",
            _                              => "Thất bại",
        };
    }
    /// Internal outcome code; OutcomeStr is its UI-facing label.
    public AdsBulkBidOutcome Outcome { get; set; }
    /// <summary>
    /// For a skipped row this carries the DescribeSkip sentence, which can be empty.
    /// </summary>
    public string? Reason { get; set; }
    /// <summary>
    /// This lets each row's bids be formatted with its own currency's decimals. The two-decimal
    /// default applies when it is null.
    /// </summary>
    public string? CurrencyCode { get; set; }
    /// The computed bid was lifted to the minimum or pulled back to the maximum.
    public bool Clamped { get; set; }
    public string? StrategyWarning { get; set; }
    /// The computed new bid is far above the current one.
    public string? SpikeWarning { get; set; }
    public bool StaleBid { get; set; }
}

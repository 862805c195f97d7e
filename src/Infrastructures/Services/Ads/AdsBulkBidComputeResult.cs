namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

/// <summary>The computed bid for one row, or why it was skipped.</summary>
public class AdsBulkBidComputeResult
{
    public decimal? NewBid { get; set; }

    public AdsBulkBidSkipReason SkipReason { get; set; }

    /// <summary>
    /// This is true only when SkipReason is left at its default and NewBid is set. Compute never
    /// fills NewBid on a skipped result.
    /// </summary>
    public bool Changed => SkipReason == default && NewBid.HasValue;

    /// <summary>The computed bid was lifted to the minimum or pulled back to the maximum.</summary>
    public bool Clamped { get; set; }
}

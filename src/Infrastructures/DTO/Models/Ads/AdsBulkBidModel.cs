using Soldevel.BackEnd.Infrastructures.Services.Ads;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Batch bid change. Operation Set/Change/Clear/Smart.
    /// </summary>
    public class AdsBulkBidModel
    {
        /// <summary>
        /// Level (Keyword/Group/Campaign).
        /// </summary>
        public AdsBulkBidLevel Level { get; set; } = AdsBulkBidLevel.Group;

        /// <summary>
        /// List EntityIds cần update (guid theo Level).
        /// </summary>
        public List<Guid> EntityIds { get; set; } = [];

        /// <summary>
        /// Loại operation.
        /// </summary>
        public AdsBulkBidOperation Operation { get; set; } = AdsBulkBidOperation.Set;

        /// <summary>
        /// Giá trị chính:
        ///  - Set: absolute CPC (VND).
        ///  - Change: signed delta.
        /// </summary>
        public decimal Value { get; set; }

        /// <summary>
        /// Min bid cap (dùng cho Change/Smart).
        /// </summary>
        public decimal? MinBid { get; set; }

        /// <summary>
        /// Max bid cap (dùng cho Change/Smart).
        /// </summary>
        public decimal? MaxBid { get; set; }

        /// <summary>
        /// Optional: oldBid + expectedToChange từ Preview step.
        /// </summary>
        public List<AdsBulkBidExpectation>? ExpectedOldBids { get; set; }
    }

    /// <summary>
    /// Expectation từ Preview để detect race.
    /// </summary>
    public class AdsBulkBidExpectation
    {
        /// <summary>
        /// Entity the expectation refers to, matched against the EntityIds of the batch at the
        /// level chosen.
        /// </summary>
        public Guid EntityId { get; set; }

        /// <summary>
        /// Bid seen at Preview time; null means the entity showed no bid of its own then.
        /// </summary>
        public decimal? OldBid { get; set; }

        /// <summary>
        /// Whether Preview predicted this entity's bid would change; null leaves that unchecked.
        /// </summary>
        public bool? ExpectedToChange { get; set; }
    }
}

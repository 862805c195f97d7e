using System.Collections.Generic;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>Bộ trigram của đoạn giới thiệu một bưu cục.</summary>
    public sealed class AgencyIntroFingerprint
    {
        public int AgencyId { get; init; }
        public string DisplayName { get; init; } = string.Empty;
        public IReadOnlySet<string> Trigrams { get; init; } = new HashSet<string>();
    }

    /// <summary>
    /// Tập giới thiệu của các bưu cục để đối chiếu trùng lặp.
    /// </summary>
    public sealed class AgencyIntroCorpus
    {
        /// <summary>
        /// Shared corpus with no entries; FindDuplicate on it always returns null.
        /// </summary>
        public static readonly AgencyIntroCorpus Empty = new(System.Array.Empty<AgencyIntroFingerprint>());

        public AgencyIntroCorpus(IEnumerable<AgencyIntroFingerprint> items)
        {
            // The items are copied to a list at construction, so later changes to the source
            // sequence are not seen.
            Items = items.ToList();
        }

        public IReadOnlyList<AgencyIntroFingerprint> Items { get; }

        /// <summary>
        /// Returns the highest-percent match among other agencies above the duplicate threshold, or
        /// null if there is none.
        /// </summary>
        public AgencyIntroDuplicate? FindDuplicate(int agencyId, IReadOnlySet<string> trigrams)
        {
            AgencyIntroDuplicate? worst = null;

            foreach (var existing in Items)
            {
                // The agency's own stored intro is skipped so it is never reported as copying
                // itself.
                if (existing.AgencyId == agencyId)
                    continue;

                var (intersection, union) = AgencyContentRules.Overlap(trigrams, existing.Trigrams);
                if (!AgencyContentRules.IsDuplicate(intersection, union))
                    continue;

                // The percent is rounded down, so a 79.9% overlap never shows; any value that
                // passed IsDuplicate shows at least 80.
                var percent = union == 0 ? 0 : intersection * 100 / union;
                // A strict greater-than keeps the first agency found when two tie.
                if (worst is null || percent > worst.Percent)
                    worst = new AgencyIntroDuplicate(existing.AgencyId, existing.DisplayName, percent);
            }

            return worst;
        }
    }

    /// <summary>
    /// Bưu cục có giới thiệu trùng nhiều nhất và tỷ lệ trùng (%).
    /// </summary>
    public sealed record AgencyIntroDuplicate(int AgencyId, string DisplayName, int Percent);
}

/*
 * Builds reusable query shapes over portal events for a single access code, which callers compose
 * onto any event source. Timeline gives a newest-first ordering, and SectionTotals collapses
 * section open and close events into one row per section. Both return IQueryable, so nothing runs
 * until the caller enumerates it.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Ortak LINQ sorgu/projeksiyon sabitleri — service ve projection'ı
    /// bire bir hizalı tutmak için tek noktadan türetilir.
    /// </summary>
    public static class FranchisePortalEventQueries
    {
        /// <summary>Bir şubenin olayları; timeline için sırala.</summary>
        public static IQueryable<FranchisePortalEvent> Timeline(
            IQueryable<FranchisePortalEvent> events, int accessCodeId)
        {
            // Ordering by Id after At fixes the order of events that share a timestamp, so
            // repeated reads or pages come back in the same sequence.
            return events
                .Where(e => e.AccessCodeId == accessCodeId)
                .OrderByDescending(e => e.At)
                .ThenByDescending(e => e.Id);
        }

        /// <summary>Section olayları grup toplamı (SectionClose süre toplamı + SectionOpen sayısı).</summary>
        public static IQueryable<FranchisePortalSectionTotalRow> SectionTotals(
            IQueryable<FranchisePortalEvent> events, int accessCodeId)
        {
            // Events without a section are filtered out before grouping, so SectionId!.Value never
            // meets null. A close with a null duration adds 0, and an open adds only to OpenCount:
            // two opens and one 30-second close give DurationSec 30 and OpenCount 2.
            return events
                .Where(e => e.AccessCodeId == accessCodeId
                    && e.SectionId != null
                    && (e.EventType == PortalEventType.SectionClose
                        || e.EventType == PortalEventType.SectionOpen))
                .GroupBy(e => e.SectionId!.Value)
                .Select(g => new FranchisePortalSectionTotalRow
                {
                    SectionId = g.Key,
                    DurationSec = g.Sum(e => e.EventType == PortalEventType.SectionClose
                        ? (e.DurationSec ?? 0)
                        : 0),
                    OpenCount = g.Sum(e => e.EventType == PortalEventType.SectionOpen ? 1 : 0)
                });
        }
    }
}

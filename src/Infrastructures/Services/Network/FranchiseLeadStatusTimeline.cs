using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Helpers;
using System.Collections.Generic;
using System;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Reconstructs an order's network-lead lifecycle from its existing history rows. Pure and
    /// stateless: the API handler loads the FranchiseLead facts and the (sparse) change events, this
    /// helper turns them into the dated segments the UI renders. No service changes are written.
    ///
    /// Why the extra arguments are needed: the change ledger is sparse and its oldest recorded row
    /// does not always equal the value the row was created with. So the first OldStatus alone cannot
    /// anchor the timeline, and the gap from the last change to now cannot be inferred from changes
    /// at all. The caller therefore supplies createdTime + current + updatedTime, and may supply a
    /// synthetic change when a reconciled row has no underlying delta.
    /// </summary>
    public static class FranchiseLeadStatusTimeline
    {
        public sealed record Change(
            int Id,
            DateTimeOffset At,
            FranchiseLeadStatus? OldStatus,
            FranchiseLeadStatus NewStatus);

        public static List<FranchiseLeadStatusSpanItem> Build(
            DateTimeOffset? createdTime,
            DateTimeOffset? updatedTime,
            FranchiseLeadStatus current,
            IEnumerable<Change> changes)
        {
            // Ties on the same timestamp fall back to Id so the replay order is stable across
            // calls.
            var events = changes.OrderBy(c => c.At).ThenBy(c => c.Id).ToList();

            // Anchor falls back from creation time to the first change, then the last update, then
            // now.
            var cursor = createdTime ?? (events.Count > 0 ? events[0].At : updatedTime ?? DateTimeHelper.CurrentTime());
            var spans = new List<FranchiseLeadStatusSpanItem>();
            // The first change's OldStatus seeds the opening span; without it the current status
            // is assumed.
            var status = events.Count > 0 ? (events[0].OldStatus ?? current) : current;
            var from = cursor;

            foreach (var change in events)
            {
                // A change stamped before the cursor is clamped forward, so spans never run
                // backwards in time.
                var stamp = change.At < from ? from : change.At;
                Close(spans, status, from, stamp);
                status = change.NewStatus;
                from = stamp;
            }

            // The ledger ended on a different status than the row holds now, so an implied switch
            // is placed at updatedTime, or at the cursor if updatedTime is missing or earlier.
            if (status != current)
            {
                var stamp = updatedTime is { } u && u > from ? u : from;
                Close(spans, status, from, stamp);
                status = current;
                from = stamp;
            }

            // The last span is always open-ended; the list is never empty, even with no changes.
            spans.Add(Span(status, from, null));
            return spans;
        }

        private static void Close(List<FranchiseLeadStatusSpanItem> spans, FranchiseLeadStatus status, DateTimeOffset from, DateTimeOffset to)
        {
            // Zero-length spans are dropped, so same-instant changes leave no visible segment.
            if (to > from)
            {
                spans.Add(Span(status, from, to));
            }
        }

        private static FranchiseLeadStatusSpanItem Span(FranchiseLeadStatus status, DateTimeOffset from, DateTimeOffset? to)
            => new()
            {
                Status = status,
                StatusName = EnumHelper.GetDescription(status),
                From = from,
                To = to,
            };
    }
}

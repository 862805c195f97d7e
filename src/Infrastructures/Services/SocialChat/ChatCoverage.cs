using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Một khoảng thời gian trong phần xếp ca của nhân sự nguồn.</summary>
public readonly record struct ChatTimeRange(DateTimeOffset From, DateTimeOffset To)
{
    public double Minutes => To > From ? (To - From).TotalMinutes : 0d;
}

/// <summary>
/// Nhân sự góp phần trực chat: ca làm theo <see cref="WorkingHours"/>, các khoảng vắng theo
/// <see cref="PresenceLog"/>; nhân sự đã nghỉ việc không được tính.
/// </summary>
public sealed record ChatCoverageCandidate(
    int StaffId,
    ChatWorkingHours WorkingHours,
    IReadOnlyList<ChatPresenceSpan> PresenceLog,
    bool IsResigned);

/// <summary>
/// Độ phủ trực chat của các nhân sự đủ tư cách, dựng sẵn thành các khoảng đã gộp và số phút cộng dồn
/// để mỗi lần tra chỉ cần một tìm kiếm nhị phân.
/// </summary>
public sealed class ChatCoverage
{
    /// <summary>
    /// Độ dài tối đa của vùng tính độ phủ; khoảng yêu cầu dài hơn bị cắt bớt phần đầu.
    /// </summary>
    public static readonly TimeSpan MaxSpan = TimeSpan.FromDays(62);

    /// <summary>
    /// Shifts and absences are loaded one minute past the window end, so a range touching To is not
    /// cut at the boundary.
    /// </summary>
    private static readonly TimeSpan Lookahead = TimeSpan.FromMinutes(1);

    private readonly double[] _minutesBefore;

    private ChatCoverage(DateTimeOffset requestedFrom, DateTimeOffset from, DateTimeOffset to,
        IReadOnlyList<ChatTimeRange> ranges)
    {
        RequestedFrom = requestedFrom;
        From = from;
        To = to;
        Ranges = ranges;
        // Prefix sums: with ranges of 30, 45 and 20 minutes the array holds 0, 30, 75, so any
        // lookup is one binary search plus one partial range.
        _minutesBefore = new double[ranges.Count];
        var total = 0d;
        for (var i = 0; i < ranges.Count; i++)
        {
            _minutesBefore[i] = total;
            total += ranges[i].Minutes;
        }
    }

    public DateTimeOffset RequestedFrom { get; }

    public DateTimeOffset From { get; }

    public DateTimeOffset To { get; }

    public IReadOnlyList<ChatTimeRange> Ranges { get; }

    /// <summary>Khoảng yêu cầu quá dài nên phần đầu đã bị cắt bớt.</summary>
    public bool WasTruncated => From > RequestedFrom;

    public static DateTimeOffset ClampFrom(DateTimeOffset from, DateTimeOffset to)
        => to - from > MaxSpan ? to - MaxSpan : from;

    public static DateTimeOffset LoadUntil(DateTimeOffset to) => to + Lookahead;

    public static ChatCoverage Empty(DateTimeOffset from, DateTimeOffset to)
        => Build(Array.Empty<ChatCoverageCandidate>(), from, to);

    /// <summary>
    /// Dựng độ phủ từ ca làm của từng nhân sự chưa nghỉ việc, rồi trừ các khoảng vắng đã biết.
    /// </summary>
    public static ChatCoverage Build(IEnumerable<ChatCoverageCandidate> candidates,
        DateTimeOffset from, DateTimeOffset to)
    {
        var clampedFrom = ClampFrom(from, to);
        // A From later than To is pulled back to To, giving an empty window instead of a reversed
        // one.
        if (clampedFrom > to)
            clampedFrom = to;
        var loadUntil = LoadUntil(to);

        var all = new List<ChatTimeRange>();
        foreach (var candidate in candidates ?? Array.Empty<ChatCoverageCandidate>())
        {
            if (candidate == null || candidate.IsResigned)
                continue;
            var onShift = candidate.WorkingHours.ShiftRangesBetween(clampedFrom, loadUntil);
            var absences = Merge(AbsencesOf(candidate.PresenceLog, loadUntil));
            all.AddRange(Subtract(onShift, absences));
        }

        // The untruncated from is kept as RequestedFrom so WasTruncated can report the clamp; all
        // staff ranges are merged into one sorted, non-overlapping list.
        return new ChatCoverage(from, clampedFrom, to, Merge(all));
    }

    /// <summary>Số phút có người trực trong [<paramref name="a"/>;<paramref name="b"/>), giới hạn trong vùng đã dựng.</summary>
    public double CoveredMinutesBetween(DateTimeOffset a, DateTimeOffset b)
    {
        var lo = a < From ? From : a;
        var hi = b > To ? To : b;
        if (hi <= lo)
            return 0d;
        // Ranges may run past To because of the lookahead, so both ends are clamped to the built
        // window before subtracting.
        return Math.Max(0d, CoveredUntil(hi) - CoveredUntil(lo));
    }

    /// <summary>Thời điểm đó có người trực hay không.</summary>
    public bool IsCoveredAt(DateTimeOffset at)
    {
        if (at < From || at > To)
            return false;
        var index = LastRangeStartingAtOrBefore(at);
        // Ranges are half-open: a range's end instant is not covered.
        return index >= 0 && at < Ranges[index].To;
    }

    /// <summary>Thời lượng đã có người trực tính từ đầu vùng tới <paramref name="at"/>.</summary>
    private double CoveredUntil(DateTimeOffset at)
    {
        var index = LastRangeStartingAtOrBefore(at);
        if (index < 0)
            return 0d;
        var range = Ranges[index];
        // If at falls in a gap after a range, only that whole range counts; e.g. range 09:00–10:00
        // and at 10:30 gives the prefix plus 60.
        var to = at < range.To ? at : range.To;
        return _minutesBefore[index] + (to - range.From).TotalMinutes;
    }

    private int LastRangeStartingAtOrBefore(DateTimeOffset at)
    {
        var lo = 0;
        var hi = Ranges.Count - 1;
        var found = -1;
        while (lo <= hi)
        {
            var mid = lo + (hi - lo) / 2;
            // Correct only because Ranges is sorted by From and non-overlapping, which Merge
            // guarantees.
            if (Ranges[mid].From <= at)
            {
                found = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return found;
    }

    /// <summary>
    /// Các khoảng vắng của nhân sự, từ lúc ghi nhận tới mốc kết thúc hiệu lực.
    /// </summary>
    private static IEnumerable<ChatTimeRange> AbsencesOf(IReadOnlyList<ChatPresenceSpan> log,
        DateTimeOffset horizon)
    {
        foreach (var span in log ?? Array.Empty<ChatPresenceSpan>())
        {
            switch (span.Status)
            {
                case ChatAgentStatus.Offline:
                    // An absence stays in force until the returned effective end, capped by
                    // horizon; spans ending at or before their start are skipped.
                    var until = ChatAvailabilityProvider.MocKetThucHieuLuc(span.ToTime, span.ExpiresAt, horizon);
                    if (until > span.FromTime)
                        yield return new ChatTimeRange(span.FromTime, until);
                    break;
            }
        }
    }

    private static List<ChatTimeRange> Merge(IEnumerable<ChatTimeRange> ranges)
    {
        var merged = new List<ChatTimeRange>();
        // Empty or reversed ranges are dropped; ranges that touch (From equal to the previous To)
        // are joined into one.
        foreach (var range in ranges.Where(r => r.To > r.From).OrderBy(r => r.From))
        {
            if (merged.Count > 0 && range.From <= merged[^1].To)
            {
                var last = merged[^1];
                merged[^1] = last with { To = range.To > last.To ? range.To : last.To };
            }
            else
            {
                merged.Add(range);
            }
        }

        return merged;
    }

    /// <summary>
    /// Trừ các khoảng vắng khỏi ca theo hai con trỏ; cả hai danh sách đều đã sắp xếp theo thời điểm bắt đầu.
    /// </summary>
    private static IEnumerable<ChatTimeRange> Subtract(IReadOnlyList<ChatTimeRange> shifts,
        IReadOnlyList<ChatTimeRange> absences)
    {
        var j = 0;
        foreach (var shift in shifts)
        {
            var cursor = shift.From;
            // j only moves forward across shifts, which relies on shifts being sorted too;
            // absences ending before this shift are never looked at again.
            while (j < absences.Count && absences[j].To <= cursor)
                j++;
            // k restarts from j for each shift because a long absence can overlap more than one
            // shift.
            var k = j;
            while (k < absences.Count && absences[k].From < shift.To)
            {
                // Emits the on-shift gap before this absence, then jumps the cursor past it; e.g.
                // shift 08:00–12:00 and absence 09:00–10:00 yield 08:00–09:00 and 10:00–12:00.
                if (absences[k].From > cursor)
                    yield return new ChatTimeRange(cursor, absences[k].From);
                if (absences[k].To > cursor)
                    cursor = absences[k].To;
                if (cursor >= shift.To)
                    break;
                k++;
            }

            if (cursor < shift.To)
                yield return new ChatTimeRange(cursor, shift.To);
        }
    }
}

using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Một đoạn trạng thái liên tục của một CSKH — đầu vào của thống kê thời gian. Đoạn kết thúc ở
/// [ToTime], <c>null</c> là đang diễn ra (tính tới bây giờ). [ExpiresAt] là mốc hết hạn của trạng
/// thái tự chọn; sau mốc đó thời gian được tính là Vắng mặt.
/// </summary>
public readonly record struct ChatPresenceSpan(
    ChatAgentStatus Status,
    DateTimeOffset FromTime,
    DateTimeOffset? ToTime,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Bộ cộng thời gian thuần: phân bổ mỗi đoạn trạng thái vào khoảng giữa hai mốc, và tách phần sau
/// mốc hết hạn ra thành Vắng mặt.
/// </summary>
public static class ChatPresenceDurations
{
    public static IReadOnlyDictionary<ChatAgentStatus, TimeSpan> Build(
        IEnumerable<ChatPresenceSpan>? spans,
        DateTimeOffset from,
        DateTimeOffset to,
        DateTimeOffset now)
    {
        var totals = new Dictionary<ChatAgentStatus, TimeSpan>();
        // An empty or reversed window returns an empty map rather than throwing.
        if (spans is null || to <= from)
        {
            return totals;
        }

        foreach (var span in spans)
        {
            // An open span (no ToTime) is counted up to now, so totals grow between calls for an
            // agent still in that status.
            var spanEnd = span.ToTime ?? now;
            // Zero-length or reversed spans are skipped and add nothing.
            if (spanEnd <= span.FromTime)
            {
                continue;
            }

            // Expiry strictly inside the span splits it. Example: span 09:00–11:00 expiring 10:00
            // gives 1h of the status and 1h Away.
            if (span.ExpiresAt is { } expiresAt
                && expiresAt < spanEnd
                && expiresAt > span.FromTime)
            {
                // Phần trạng thái tự chọn trước khi hết hạn, rồi phần Vắng mặt sau đó.
                Cong(totals, span.Status, span.FromTime, expiresAt, from, to);
                Cong(totals, ChatAgentStatus.Away, expiresAt, spanEnd, from, to);
                continue;
            }

            // Đã hết hạn ngay từ đầu đoạn: cả đoạn tính là Vắng mặt.
            if (span.ExpiresAt is { } expired && expired <= span.FromTime)
            {
                Cong(totals, ChatAgentStatus.Away, span.FromTime, spanEnd, from, to);
                continue;
            }

            Cong(totals, span.Status, span.FromTime, spanEnd, from, to);
        }

        return totals;
    }

    private static void Cong(
        Dictionary<ChatAgentStatus, TimeSpan> bang,
        ChatAgentStatus status,
        DateTimeOffset dau,
        DateTimeOffset cuoi,
        DateTimeOffset cuaSoDau,
        DateTimeOffset cuaSoCuoi)
    {
        // Clips to the window. Example: 08:00–12:00 in window 09:00–10:00 adds 1h. Pieces entirely
        // outside the window add nothing.
        var start = dau > cuaSoDau ? dau : cuaSoDau;
        var end = cuoi < cuaSoCuoi ? cuoi : cuaSoCuoi;
        if (end <= start)
        {
            return;
        }

        // Statuses with no time never get a key, so callers must treat a missing key as zero.
        bang[status] = bang.TryGetValue(status, out var cu) ? cu + (end - start) : end - start;
    }
}

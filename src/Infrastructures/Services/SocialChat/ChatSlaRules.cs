using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Đồng hồ SLA tính theo giờ làm của nhân viên, không theo giờ khách rời mặt.</summary>
public sealed record ChatSlaInput
{
    public int ConversationId { get; init; }
    public int? AssignedStaffId { get; init; }
    public DateTimeOffset? AssignedAt { get; init; }
    public DateTimeOffset? WaitingSinceAt { get; init; }
    public DateTimeOffset? SlaRemindedAt { get; init; }
    public ChatConversationStatus Status { get; init; }
    public ChatAssignmentMode Mode { get; init; }
}

/// <summary>Dữ liệu nền của một lượt xử lý.</summary>
public sealed record ChatWaitingContext(int RemindMinutes, int QueueAlertMinutes)
{
    /// <summary>Giờ làm của từng người giữ.</summary>
    public IReadOnlyDictionary<int, ChatWorkingHours> HolderWorkingHours { get; init; } = new Dictionary<int, ChatWorkingHours>();

    /// <summary>Phạm vi phủ của từng kênh.</summary>
    public IReadOnlyDictionary<int, ChatCoverage> ChannelCoverage { get; init; } = new Dictionary<int, ChatCoverage>();

    /// <summary>Giờ làm của một người giữ; thiếu hồ sơ ca mặc nhiên coi là làm 24/24.</summary>
    public ChatWorkingHours HoursOfHolder(int staffId) =>
        HolderWorkingHours.TryGetValue(staffId, out ChatWorkingHours hours) ? hours : ChatWorkingHours.AlwaysOpen;
}

public sealed record ChatSlaDecision
{
    public ChatSlaAction Action { get; init; }
    public double WaitingWorkingMinutes { get; init; }
    public DateTimeOffset? ClockStart { get; init; }
    public string Reason { get; init; } = string.Empty;

    /// <summary>Người giữ đang ngoài giờ làm — vòng đếm bị tạm dừng, không hiện ra là lời nhắc hay thu hồi.</summary>
    public bool HolderOffShift { get; init; }
}

public static class ChatSlaRules
{
    /// <summary>Lý do người giữ off-shift trả về khi SLA bị tạm dừng.</summary>
    public const string HolderOffShiftReason = "Người đang giữ ngoài giờ làm — không nhắc, không thu hồi";

    /// <summary>Điểm bắt đầu đếm: mốc muộn hơn giữa lúc khách bắt đầu chờ và lúc nhận.</summary>
    public static DateTimeOffset? WaitingSince(DateTimeOffset? waitingSinceAt, DateTimeOffset? assignedAt, ChatConversationStatus status)
    {
        // Closed conversations and those with no waiting mark have no clock, and Decide skips
        // them.
        if (status == ChatConversationStatus.Closed || waitingSinceAt == null) { return null; }
        DateTimeOffset waitingSince = waitingSinceAt.Value;
        // A lifted nullable comparison is false when assignedAt is null, so the waiting time is
        // used. Example: waiting since 09:00 and assigned at 09:20 gives 09:20, so time before
        // assignment does not count against the holder.
        return assignedAt > waitingSince ? assignedAt!.Value : waitingSince;
    }

    public static ChatSlaDecision Decide(ChatSlaInput input, DateTimeOffset now, ChatWorkingHours workingHours,
        int remindMinutes, int reclaimMinutes)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(workingHours);
        if (input.Mode != ChatAssignmentMode.Auto) { return Skip("Kênh không ở chế độ tự phân phối"); }
        if (input.AssignedStaffId is not > 0) { return Skip("Chưa ai giữ — hàng chờ do lượt quét riêng lo"); }

        DateTimeOffset? waitingSince = WaitingSince(input.WaitingSinceAt, input.AssignedAt, input.Status);
        if (waitingSince == null) { return Skip("Khách không đang chờ trả lời"); }
        DateTimeOffset start = waitingSince.Value;
        // Only working minutes count. For example, a wait from 17:50 to 08:10 with a shift ending
        // at 18:00 and starting at 08:00 counts 20 minutes.
        double waited = workingHours.WorkingMinutesBetween(start, now);

        // Người giữ ngoài giờ làm thì tạm dừng, không nhắc và không thu hồi.
        if (!IsHolderOnShift(workingHours, now))
        {
            return new ChatSlaDecision
            {
                Action = ChatSlaAction.None,
                WaitingWorkingMinutes = waited,
                ClockStart = start,
                Reason = HolderOffShiftReason,
                HolderOffShift = true
            };
        }

        // Reclaim is tested before remind, so once both limits are passed only Reclaim is
        // returned, and the reminder mark is not consulted.
        if (waited >= reclaimMinutes)
        {
            return new ChatSlaDecision
            {
                Action = ChatSlaAction.Reclaim,
                WaitingWorkingMinutes = waited,
                ClockStart = start,
                Reason = $"Chờ {waited:0} phút giờ làm, quá ngưỡng thu hồi {reclaimMinutes} phút"
            };
        }

        if (waited >= remindMinutes)
        {
            // A reminder sent at or after the current clock start already covers this wait; a new
            // wait moves the start past the old reminder, which allows one more reminder.
            if (input.SlaRemindedAt is { } remindedAt && remindedAt >= start)
            {
                return Skip("Đã nhắc trong lượt chờ này", waited, start);
            }
            return new ChatSlaDecision
            {
                Action = ChatSlaAction.Remind,
                WaitingWorkingMinutes = waited,
                ClockStart = start,
                Reason = $"Chờ {waited:0} phút giờ làm, quá ngưỡng nhắc {remindMinutes} phút"
            };
        }

        return Skip("Còn trong hạn", waited, start);
    }

    /// <summary>Người giữ có đang trong giờ làm hay không.</summary>
    public static bool IsHolderOnShift(ChatWorkingHours holderHours, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(holderHours);
        return holderHours.IsWorkingTime(now);
    }

    private static ChatSlaDecision Skip(string reason, double waited = 0, DateTimeOffset? clockStart = null) => new()
    {
        Action = ChatSlaAction.None,
        WaitingWorkingMinutes = waited,
        ClockStart = clockStart,
        Reason = reason
    };
}

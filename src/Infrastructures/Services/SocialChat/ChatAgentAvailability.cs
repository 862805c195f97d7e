/*
 * Works out the status an agent is actually in at a given moment from resignation, suspension and
 * self-chosen status fields plus a working-hours calendar. The moment is passed in, so the same
 * inputs always give the same answer. Resolve makes the decision, and the predicates after it
 * classify its result: one accepts only Available, one accepts the four self-declarable statuses,
 * and one adds StoppedReceiving to those.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Dữ liệu đầu vào để tính tình trạng hiệu lực của một nhân sự CSKH (xem <see cref="ChatAgentAvailability.Resolve"/>).
/// </summary>
public sealed record ChatAgentAvailabilityInput
{
    /// <summary>
    /// Nhân sự đã nghỉ việc.
    /// </summary>
    public bool IsResigned { get; init; }

    /// <summary>
    /// Khoá tạm đến mốc này; null là không bị khoá.
    /// </summary>
    public DateTimeOffset? SuspendedUntil { get; init; }

    /// <summary>
    /// Tình trạng tự chọn; mặc định là <c>Available</c>.
    /// </summary>
    public ChatAgentStatus SelfStatus { get; init; } = ChatAgentStatus.Available;

    /// <summary>
    /// Mốc hết hiệu lực của <see cref="SelfStatus"/>; null hoặc đã qua mốc thì tình trạng tự chọn không còn hiệu lực.
    /// </summary>
    public DateTimeOffset? SelfStatusUntil { get; init; }
}

/// <summary>
/// Tính tình trạng hiệu lực của một nhân sự CSKH — hàm thuần, thời điểm tính được truyền vào từ bên ngoài.
/// </summary>
public static class ChatAgentAvailability
{
    /// <summary>
    /// Thứ tự ưu tiên: nghỉ việc → <c>Resigned</c>; đang bị khoá tạm → <c>StoppedReceiving</c>;
    /// tự chọn <c>Offline</c> còn hiệu lực → <c>Offline</c>; ngoài giờ làm → <c>OutOfWorkingHours</c>;
    /// tự chọn <c>Away</c>/<c>Busy</c> còn hiệu lực → tình trạng đó; còn lại → <c>Available</c>.
    /// </summary>
    public static ChatAgentStatus Resolve(ChatAgentAvailabilityInput input, DateTimeOffset at, ChatWorkingHours workingHours)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(workingHours);

        if (input.IsResigned)
        {
            return ChatAgentStatus.Resigned;
        }

        // The comparison is strict, so a suspension whose end equals at has already lapsed: with
        // SuspendedUntil at 10:00 and at 10:00, the check falls through to the next rule.
        if (input.SuspendedUntil is { } suspendedUntil && suspendedUntil > at)
        {
            return ChatAgentStatus.StoppedReceiving;
        }

        // A self status with no end time never counts, so a SelfStatus of Offline with a null
        // SelfStatusUntil resolves as if Available were chosen; the end time uses the same strict
        // comparison as the suspension.
        var selfStatusStillValid = input.SelfStatusUntil is { } until && until > at;
        if (selfStatusStillValid && input.SelfStatus == ChatAgentStatus.Offline)
        {
            return ChatAgentStatus.Offline;
        }

        // This sits after the Offline check and before the Away/Busy check, so outside working
        // hours an agent shows Offline if that is chosen and still valid, and OutOfWorkingHours
        // otherwise, even when a valid Away or Busy is set.
        if (!workingHours.IsWorkingTime(at))
        {
            return ChatAgentStatus.OutOfWorkingHours;
        }

        // Only Away and Busy pass through here; any other still-valid SelfStatus, such as
        // Available, ends as Available.
        if (selfStatusStillValid && input.SelfStatus is ChatAgentStatus.Away or ChatAgentStatus.Busy)
        {
            return input.SelfStatus;
        }

        return ChatAgentStatus.Available;
    }

    /// <summary>
    /// Tình trạng này có nhận khách mới được không.
    /// </summary>
    public static bool NhanKhachMoiDuoc(ChatAgentStatus status) => status == ChatAgentStatus.Available;

    /// <summary>
    /// Tình trạng thuộc nhóm tự khai được (<c>Available</c>, <c>Away</c>, <c>Busy</c>, <c>Offline</c>).
    /// </summary>
    public static bool TuKhaiDuoc(ChatAgentStatus status) =>
        status is ChatAgentStatus.Available or ChatAgentStatus.Away or ChatAgentStatus.Busy or ChatAgentStatus.Offline;

    /// <summary>
    /// Tình trạng tự khai được hoặc đang bị khoá tạm.
    /// </summary>
    public static bool GhiNhatKyDuoc(ChatAgentStatus status) => TuKhaiDuoc(status) || status == ChatAgentStatus.StoppedReceiving;
}

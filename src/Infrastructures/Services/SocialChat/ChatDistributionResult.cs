using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// لقطة مرشح في نتيجة التوزيع. value-record.
/// </summary>
public sealed record ChatCandidateSnapshot
{
    /// <summary>
    /// There is one snapshot per candidate checked, whether or not it was chosen, which lets the
    /// choice be audited afterwards.
    /// </summary>
    public int StaffId { get; init; }
    public decimal Weight { get; init; }
    public int OpenCount { get; init; }
    public int TodayCount { get; init; }
    /// <summary>
    /// This is null when no score was computed, for example because the candidate was excluded.
    /// </summary>
    public decimal? Score { get; init; }
    /// <summary>
    /// This carries the reason the candidate was dropped, so the snapshot shows why someone was not
    /// chosen.
    /// </summary>
    public Lada.Framework.Data.Enums.ChatCandidateExclusion ExcludedReason { get; init; }
}

/// <summary>
/// مُخرَج guard التوزيع: الموظف المختار + سجل الفحص. value-record.
/// </summary>
public sealed record ChatDistributionResult
{
    /// <summary>معرف الموظف المختار (<c>null</c> إذا لم يوجد مرشح صالح).</summary>
    public int? ChosenStaffId { get; init; }

    /// <summary>رمز القاعدة التي نُفّذت.</summary>
    public string RuleCode { get; init; } = string.Empty;

    /// <summary>ملاحظة نصية.</summary>
    public string Note { get; init; } = string.Empty;

    /// <summary>سجل كل مرشّح.</summary>
    public IReadOnlyList<ChatCandidateSnapshot> Candidates { get; init; } = Array.Empty<ChatCandidateSnapshot>();
}

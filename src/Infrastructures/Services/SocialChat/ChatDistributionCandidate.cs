using System;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// تمثيل الموظف داخل guard التوزيع. صيغة value record (C# 9+).
/// </summary>
public sealed record ChatDistributionCandidate
{
    /// <summary>معرف الموظف.</summary>
    public int StaffId { get; init; }

    /// <summary>وزن حصّة الموظف.</summary>
    public decimal Weight { get; init; } = 1m;

    /// <summary>عدد المحادثات المفتوحة حاليًّا.</summary>
    public int OpenCount { get; init; }

    /// <summary>عدد المحادثات اليوم.</summary>
    public int TodayCount { get; init; }

    /// <summary>تاريخ آخر تعيين.</summary>
    public DateTimeOffset? LastAssignedAt { get; init; }

    /// <summary>
    /// سبب الاستبعاد المُحتسب مسبقًا (إن وُجد).
    /// </summary>
    public ChatCandidateExclusion Exclusion { get; init; }
}

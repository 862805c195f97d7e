using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// مُدخَل guard التوزيع. صيغة value record (C# 9+).
/// </summary>
public sealed record ChatDistributionInput
{
    /// <summary>قائمة المرشحين.</summary>
    public IReadOnlyList<ChatDistributionCandidate> Candidates { get; init; } = [];

    /// <summary>
    /// معرف الموظف الذي سبق تخصيصه للعميل (sticky)، إن وُجد.
    /// </summary>
    public int? StickyStaffId { get; init; }

    /// <summary>
    /// هل المحادثة مجهولة (قبل إكمال بيانات العميل)؟
    /// </summary>
    public bool IsAnonymous { get; init; }

    /// <summary>
    /// هل المحادثة مرتبطة بعميل موجود؟
    /// </summary>
    public bool HasCustomer { get; init; }
}

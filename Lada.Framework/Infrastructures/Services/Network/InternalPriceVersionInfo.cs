using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// What the resolver needs of a price version: kind, state, dates and the agencies it applies to
/// (empty for a network-wide version).
/// </summary>
public sealed record InternalPriceVersionInfo(
    int Id,
    InternalPriceTableKind Kind,
    string VersionCode,
    string Name,
    InternalPriceVersionStatus Status,
    DateTime EffectiveFrom,
    DateTime? EffectiveTo,
    InternalPriceScopeType ScopeType,
    IReadOnlyList<int> AgencyIds,
    DateTimeOffset? CreatedTime,
    DateTimeOffset? UpdatedTime)
{
    public bool IsNetworkWide => ScopeType == InternalPriceScopeType.Network;

    /// <summary>A network-wide version covers every agency (and the no-agency case); a selected one only its agencies.</summary>
    public bool Covers(int? agencyId) => IsNetworkWide || (agencyId.HasValue && AgencyIds.Contains(agencyId.Value));

    /// <summary>True when the version's dates include <paramref name="day"/> (by calendar day).</summary>
    public bool CoversDay(DateTime day) =>
        EffectiveFrom.Date <= day.Date && (EffectiveTo == null || EffectiveTo.Value.Date >= day.Date);

    /// <summary>Approved and in its dates on <paramref name="today"/>.</summary>
    public bool IsEffectiveOn(DateOnly today, DateTimeOffset now) =>
        Status == InternalPriceVersionStatus.Approved && CoversDay(today.ToDateTime(TimeOnly.MinValue));

    public static InternalPriceVersionInfo From(InternalPriceVersion v, IReadOnlyList<int>? agencyIds) => new(
        v.Id, v.Kind, v.VersionCode, v.Name, v.Status, v.EffectiveFrom.Date, v.EffectiveTo?.Date, v.ScopeType,
        agencyIds?.Distinct().ToList() ?? [], v.CreatedTime, v.UpdatedTime);
}

/// <summary>The cells of the version that applies, for pricing.</summary>
public sealed record InternalPricePick(int Id, string VersionCode, IReadOnlyList<InternalPriceCell> Cells)
{
    public int VersionId => Id;
}

/// <summary>The next version to apply and the day it starts.</summary>
public sealed record InternalPriceNext(InternalPriceVersionInfo Version, DateTime From);

/// <summary>An approved version whose dates and agencies overlap another's.</summary>
public sealed record InternalPriceOverlap(InternalPriceVersionInfo Other, string Message);

/// <summary>The state a version shows on screen, worked out from its stored state, dates and the versions around it.</summary>
public enum InternalPriceDisplayStatus
{
    Draft = 1,
    Upcoming = 2,
    Active = 3,
    Superseded = 4,
    Expired = 5,
    Cancelled = 6
}

/// <summary>How far one route/weight step of the internal tables is out of balance.</summary>
public enum InternalPriceBalanceLevel
{
    Ok = 0,
    Warning = 1,
    Error = 2
}

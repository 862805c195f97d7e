namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;

/// <summary>An ads issue candidate made by the pure rules. It keeps the failing entity, the readable kind totals
/// and the owning account.</summary>
public sealed class AdsIssueCandidate
{
    public AdsIssueType Type { get; init; }
    public AdsIssueEntityType EntityType { get; init; }

    /// <summary>The external id of the failing entity.</summary>
    public string EntityId { get; init; } = string.Empty;

    /// <summary>The failing entity name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>A readable detail, like "4 campaign, 132 creatif".</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>Readable count per kind, like { campaign = 4, creatif = 132 }.</summary>
    public IReadOnlyDictionary<string, int> KindCounts { get; init; } = EmptyKinds;
    /// <summary>
    /// Declared after KindCounts, but static fields are set before any instance exists, so the
    /// initializer above never sees null. Every candidate built without kind counts shares this one
    /// empty map.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> EmptyKinds = new Dictionary<string, int>();

    public string Fingerprint { get; init; } = string.Empty;
    /// <summary>
    /// Null when the detection has no start time.
    /// </summary>
    public DateTimeOffset? Since { get; init; }

    public AdsPlatform? Platform { get; init; }
    public int? AdsAccountId { get; init; }

    /// <summary>The owning account name.</summary>
    public string? AdsAccountName { get; init; }

    /// <summary>The parent entity, when the detection knows one.</summary>
    public int? ParentId { get; init; }
}

/// <summary>The observed inputs the ads issue detector reads. The caller loads these.</summary>
public sealed class AdsIssueSource
{
    /// <summary>The newest metric day in scope.</summary>
    public DateOnly? LatestMetricDate { get; init; }

    /// <summary>Whether the account has a published campaign.</summary>
    public bool HasPublishedCampaign { get; init; }

    /// <summary>
    /// The detector reads this instead of the system clock, so the same source always gives the
    /// same result.
    /// </summary>
    public DateTimeOffset Now { get; init; }
    public AdsPlatform? Platform { get; init; }
    public int? AdsAccountId { get; init; }

    /// <summary>
    /// The lists default to empty arrays, so a detector can loop over them without a null check
    /// when the caller loads nothing.
    /// </summary>
    public IReadOnlyList<AdsConnection> Connections { get; init; } = Array.Empty<AdsConnection>();
    public IReadOnlyList<AdsAccount> Accounts { get; init; } = Array.Empty<AdsAccount>();
    public IReadOnlyList<AdsCampaign> Campaigns { get; init; } = Array.Empty<AdsCampaign>();
}

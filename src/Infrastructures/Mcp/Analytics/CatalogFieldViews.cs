using System.Diagnostics.CodeAnalysis;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>A date field of a topic as describe_catalog shows it.</summary>
public sealed class CatalogDateFieldView
{
    public string Code { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
}

/// <summary>A dimension of a topic as describe_catalog shows it (no SQL, no join).</summary>
public sealed class CatalogDimensionView
{
    public string Code { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    [MaybeNull]
    public string? Lookup { get; init; }
    [MaybeNull]
    public IReadOnlyList<string>? Values { get; init; }
    [MaybeNull]
    public string? Example { get; init; }
    [MaybeNull]
    public string? Note { get; init; }
    public AnalyticsFieldStatus Status { get; init; }
}

/// <summary>A metric of a topic as describe_catalog shows it (no SQL).</summary>
public sealed class CatalogMetricView
{
    public string Code { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public string Definition { get; init; } = string.Empty;
    public string Formula { get; init; } = string.Empty;
    [MaybeNull]
    public string? Note { get; init; }
    public AnalyticsFieldStatus Status { get; init; }
}

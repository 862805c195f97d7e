/*
 * Defines the input and output shapes of the catalog-description tool. DescribeCatalogInput holds
 * the caller's topic filter, list flag and province code, and the Description texts are what an
 * MCP client shows for each parameter. DescribeCatalogData nests tool entries, freshness, limits,
 * default weight bins and per-topic views. Contract details, limits and bin arrays come from
 * property initializers, so a response built without setting them still carries those defaults.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using ModelContextProtocol.Server;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

public sealed class DescribeCatalogInput
{
    [Description("Tên topic để lọc. Để trống để lấy catalog chung và bỏ qua danh sách L100.")]
    [MaybeNull]
    public string? Topic { get; set; }

    [Description("Luôn giữ false với các câu hỏi khác topic. Chỉ đặt true khi đang làm lớp L100 để lấy danh mục demo/nguồn.")]
    public bool IncludeLists { get; set; }

    [Description("Tham số bắt buộc bên ngoài lớp HCM; hiện runtime khóa thật về 79. Không dùng giá trị này để quyết định truồng mục địa giới.")]
    [MaybeNull]
    public string? ProvinceCode { get; set; }
}

public sealed class DescribeCatalogData
{
    /// <summary>
    /// Contract repeats the version and effective date in one string, but the three are separate
    /// initializers. Changing one without the others leaves them out of step.
    /// </summary>
    public string Contract { get; init; } = "contract: 0.5 — 2026-09-26";
    public string ContractVersion { get; init; } = "0.5";
    public string EffectiveDate { get; init; } = "2026-09-26";
    [MaybeNull]
    public string? Topic { get; init; }
    public bool IncludeLists { get; init; }
    public string Note { get; init; } = string.Empty;
    public List<CatalogToolView> Tools { get; init; } = [];
    public CatalogFreshnessView Freshness { get; init; } = new();
    public CatalogLimitsView Limits { get; init; } = new();
    /// <summary>
    /// Both lists are assigned by reference from AnalyticsCatalog, not copied, so every default
    /// response points at the same shared instances.
    /// </summary>
    public IReadOnlyList<decimal> DefaultWeightBinsKg { get; init; } = AnalyticsCatalog.DefaultWeightBinsKg;
    public IReadOnlyList<string> DefaultWeightBinLabels { get; init; } = AnalyticsCatalog.DefaultWeightBinLabels;
    /// <summary>
    /// Lists has no initializer, so it stays null unless set. The other collections in these views
    /// start empty instead.
    /// </summary>
    public Dictionary<string, object?>? Lists { get; init; }
    public List<CatalogTopicView> Topics { get; init; } = [];
}

public sealed class CatalogToolView
{
    [MaybeNull]
    public string? Topic { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Stage { get; init; } = string.Empty;
    public bool Available { get; init; }
}

/// <summary>
/// Every time value here is nullable, so a missing load time shows up as null rather than a default
/// date. Topics is a dictionary keyed by string, so it holds at most one freshness entry per topic
/// key.
/// </summary>
public sealed class CatalogFreshnessView
{
    public DateTimeOffset? LastLoadedAt { get; init; }
    public Dictionary<string, CatalogTopicFreshnessView> Topics { get; init; } = [];
}

public sealed class CatalogTopicFreshnessView
{
    public DateTimeOffset? LastLoadedAt { get; init; }
    [MaybeNull]
    public string? LastStatus { get; init; }
    public int? LastRowCount { get; init; }
    [MaybeNull]
    public string? CoverFrom { get; init; }
}

/// <summary>
/// These defaults apply whenever the view is created with new(), as DescribeCatalogData does. For
/// example, DefaultPageSize 1000 stays within MaxPageSize 5000.
/// </summary>
public sealed class CatalogLimitsView
{
    public int MaxRangeDays { get; init; } = 400;
    public int MaxGroupBy { get; init; } = 6;
    public int DefaultPageSize { get; init; } = 1000;
    public int MaxPageSize { get; init; } = 5000;
}

/// <summary>
/// Describes one topic: the tool that serves it, its stage and availability, the date fields,
/// dimensions, metrics and histograms it offers, and the fields listed as unavailable.
/// </summary>
public sealed class CatalogTopicView
{
    public string Code { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Tool { get; init; } = string.Empty;
    public string Stage { get; init; } = string.Empty;
    public bool Available { get; init; }
    [MaybeNull]
    public string? Note { get; init; }
    public List<CatalogDateFieldView> DateFields { get; init; } = [];
    [MaybeNull]
    public string? DefaultDateField { get; init; }
    public List<CatalogDimensionView> Dimensions { get; init; } = [];
    public List<CatalogMetricView> Metrics { get; init; } = [];
    public List<string> DefaultMetrics { get; init; } = [];
    public List<CatalogHistogramView> Histograms { get; init; } = [];
    public List<AnalyticsUnavailableField> Unavailable { get; init; } = [];
}

/// <summary>
/// Describes one histogram. Bins holds its bin labels, and the code strings default to empty rather
/// than null.
/// </summary>
public sealed class CatalogHistogramView
{
    public string Code { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Definition { get; init; } = string.Empty;
    public string BinCode { get; init; } = string.Empty;
    [SuppressMessage("Microsoft.Design", "CA1002", Justification = "MCP catalog contract uses a mutable list property on view models.")]
    public List<string> Bins { get; init; } = [];
    public string PairCountCode { get; init; } = string.Empty;
    public string ItemCountCode { get; init; } = string.Empty;
    [MaybeNull]
    public string? Note { get; init; }
}

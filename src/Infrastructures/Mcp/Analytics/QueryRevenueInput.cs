/*
 * Holds revenue query arguments, shaped like the claims input minus WeightBins; Page defaults to
 * 1, PageSize to 1000, and null values mean the caller left that argument out.
 */
using System.Text.Json.Serialization;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Microsoft.Extensions.DependencyInjection;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

public sealed class QueryRevenueInput
{
    public string FromDate { get; set; } = string.Empty;
    public string ToDate { get; set; } = string.Empty;
    public string? DateField { get; set; }
    public List<string>? GroupBy { get; set; }
    public Dictionary<string, object?>? Filters { get; set; }
    public List<string>? Metrics { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 1000;
    public string? OrderBy { get; set; }
}

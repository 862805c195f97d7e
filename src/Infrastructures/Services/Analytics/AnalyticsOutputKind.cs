/*
 * Tags analytics outputs as dimension, metric, histogram bin or histogram count.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public enum AnalyticsOutputKind
{
    Dimension = 0,
    Metric = 1,
    HistogramBin = 2,
    HistogramCount = 3
}

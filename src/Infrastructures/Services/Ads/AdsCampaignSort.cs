using System.Linq.Expressions;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

/// <summary>
/// Risolve il campo di ordinamento della lista campagne partendo dal predicato dello smart-table.
/// I campi "MetricCost"/"MetricImpressions"/"MetricClicks"/"MetricCtr"/"MetricCpc"/"MetricConversions"
/// appartengono all'aggregazione delle metriche e non ai campi della campagna.
/// </summary>
public static class AdsCampaignSort
{
    /// <summary>
    /// Predicati smart-table delle metriche aggregate, ordinati in SQL sull'intera lista filtrata.
    /// </summary>
    private static readonly Dictionary<string, AdsCampaignMetricSortField> MetricFields =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["MetricCost"] = AdsCampaignMetricSortField.Cost,
            ["MetricImpressions"] = AdsCampaignMetricSortField.Impressions,
            ["MetricClicks"] = AdsCampaignMetricSortField.Clicks,
            ["MetricCtr"] = AdsCampaignMetricSortField.Ctr,
            ["MetricCpc"] = AdsCampaignMetricSortField.Cpc,
            ["MetricConversions"] = AdsCampaignMetricSortField.Conversions
        };

    /// <summary>Predicato di default ("CreatedTime", decrescente); usato se il predicato non e' riconosciuto.</summary>
    public const string DefaultPredicate = nameof(AdsCampaign.CreatedTime);

    /// <summary>Campi della campagna ordinabili direttamente.</summary>
    private static readonly HashSet<string> EntityFields =
        new(StringComparer.OrdinalIgnoreCase)
        {
            nameof(AdsCampaign.Name), nameof(AdsCampaign.Status), nameof(AdsCampaign.SyncStatus),
            nameof(AdsCampaign.Platform), nameof(AdsCampaign.Objective), nameof(AdsCampaign.BudgetAmount),
            nameof(AdsCampaign.BiddingStrategy), nameof(AdsCampaign.StartDate), nameof(AdsCampaign.EndDate),
            nameof(AdsCampaign.CreatedTime)
        };

    /// <summary> Risolve il campo di ordinamento delle metriche, o <c>null</c> se non riguarda le metriche. </summary>
    public static AdsCampaignMetricSortField? MetricField(string predicate) =>
        !string.IsNullOrWhiteSpace(predicate) && MetricFields.TryGetValue(predicate.Trim(), out AdsCampaignMetricSortField field)
            ? field : null;

    /// <summary>
    /// Restituisce l'ordinamento sui campi della campagna; su predicati sconosciuti lo
    /// reimposta al default (<see cref="DefaultPredicate"/> decrescente).
    /// </summary>
    public static Sort EntitySort(Sort? sort)
    {
        // HashSet.TryGetValue returns the stored entry, so a request such as " budgetamount "
        // becomes the exact name "BudgetAmount" and keeps its requested direction. A null sort, an
        // empty predicate, a whitespace-only predicate or an unknown column all fall through to
        // the default.
        if (sort?.Predicate is {Length: > 0} requested && EntityFields.TryGetValue(requested.Trim(), out string? field))
            return new Sort {Predicate = field, Reverse = sort.Reverse};

        // The fallback is always newest-first and ignores the caller's Reverse flag, even when a
        // direction was requested with an unrecognised column.
        return new Sort {Predicate = DefaultPredicate, Reverse = true};
    }

    /// <summary>
    /// Ordina l'intera lista filtrata per una metrica aggregata sulle righe giornaliere di ogni
    /// campagna; a parita' di valore ordina per "CreatedTime" decrescente e poi per Id.
    /// Le metriche di rapporto (CTR/CPC) valgono zero quando il denominatore e' zero.
    /// </summary>
    public static IQueryable<AdsCampaign> OrderByMetric(IQueryable<AdsCampaign> query, IQueryable<AdsMetricDaily> metricRows,
        AdsCampaignMetricSortField field, bool reverse) =>
        field switch
        {
            AdsCampaignMetricSortField.Cost => query.OrderByMetricKey(
                c => metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Cost), reverse),
            AdsCampaignMetricSortField.Impressions => query.OrderByMetricKey(
                c => metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Impressions), reverse),
            AdsCampaignMetricSortField.Clicks => query.OrderByMetricKey(
                c => metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Clicks), reverse),
            AdsCampaignMetricSortField.Conversions => query.OrderByMetricKey(
                c => metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Conversions), reverse),
            AdsCampaignMetricSortField.Ctr => query.OrderByMetricKey(c =>
                metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Impressions) == 0 ? 0m :
                ((decimal) metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Clicks)) /
                metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Impressions), reverse),
            _ => query.OrderByMetricKey(c =>
                metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Clicks) == 0 ? 0m :
                metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Cost) /
                metricRows.Where(m => m.EntityId == c.Id).Sum(m => m.Clicks), reverse)
        };

    /// <summary>
    /// This is the only place metric orderings are built, so every metric key gets the same
    /// tie-breakers. Callers pass the key as an expression, so the ordering is translated to SQL
    /// instead of running in memory.
    /// </summary>
    internal static IQueryable<AdsCampaign> OrderByMetricKey<TKey>(this IQueryable<AdsCampaign> source,
        Expression<Func<AdsCampaign, TKey>> key, bool reverse)
    {
        // Only the metric key follows the reverse flag. The tie-breakers keep one fixed order in
        // both directions: CreatedTime descending, then Id ascending. For example, two campaigns
        // with equal cost stay newest-first whether cost is sorted up or down. Id comes last so
        // that rows with equal metric and CreatedTime still get a fixed order, which keeps paging
        // stable.
        return reverse ? source.OrderByDescending(key).ThenByDescending(x => x.CreatedTime).ThenBy(x => x.Id)
            : source.OrderBy(key).ThenByDescending(x => x.CreatedTime).ThenBy(x => x.Id);
    }
}

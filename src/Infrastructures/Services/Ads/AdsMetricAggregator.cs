using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;

// Pure aggregation helpers for ads metric rows (no HTTP/DB/EF dependency).
namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public static class AdsMetricAggregator
    {
        /// <summary>
        /// Builds an <see cref="AdsMetricSummaryItem"/> by summing raw metric
        /// rows and computing CTR / CPC / CPA / ROAS.
        ///
        /// Rules:
        /// - Counts and money are SUM of all rows.
        /// - CTR = SUM(Clicks) / SUM(Impressions) * 100 (percent, not a 0-1
        ///   ratio). Zero impressions -> 0.
        /// - CPC = SUM(Cost) / SUM(Clicks). Zero clicks -> 0.
        /// - CPA = Cost / Conversions. Zero conversions -> 0.
        /// - ROAS = ConversionValue / Cost. Zero cost -> 0.
        /// - CurrencyCode is set only when every row shares one currency;
        ///   otherwise it stays null and IsMixedCurrency flags why, so a caller
        ///   is never forced to trust a single label for a multi-currency sum.
        /// - Returns null for an empty row set (caller decides how to represent
        ///   "no data" rather than getting back a misleading all-zero summary).
        /// </summary>
        public static AdsMetricSummaryItem? Summarize(
            IEnumerable<AdsMetricDaily> rows,
            DateOnly from,
            DateOnly to)
        {
            // Reuses the caller's list when it already is one, so the rows are enumerated only
            // once. An empty set returns null before any sums are taken.
            var list = rows as IList<AdsMetricDaily> ?? rows.ToList();
            if (list.Count == 0) return null;

            // One item per calendar date, oldest first. Descriptive fields such as Level,
            // EntityId, Platform and account come from the first row of each date, so
            // rows from other entities on that date are summed into the same item under the first
            // row's labels. CurrencyCode is set only when that date's rows share one currency.
            var daily = list
                .GroupBy(x => x.Date)
                .OrderBy(g => g.Key)
                .Select(g => new AdsMetricDailyItem
                {
                    Date = g.Key,
                    Level = g.First().Level,
                    LevelStr = g.First().Level.GetDescriptionSafe(),
                    EntityId = g.First().EntityId,
                    Platform = g.First().Platform,
                    AdsAccountId = g.First().AdsAccountId,
                    CurrencyCode = DistinctCurrencies(g) is { Count: 1 } dayCurrencies ? dayCurrencies[0] : null,
                    Impressions = g.Sum(x => x.Impressions),
                    Clicks = g.Sum(x => x.Clicks),
                    Cost = g.Sum(x => x.Cost),
                    Conversions = g.Sum(x => x.Conversions),
                    ConversionValue = g.Sum(x => x.ConversionValue),
                    VideoViews = g.Sum(x => x.VideoViews),
                    Ctr = SafeRatio(g.Sum(x => x.Clicks), g.Sum(x => x.Impressions)) * 100m,
                    Cpc = SafeDivide(g.Sum(x => x.Cost), g.Sum(x => x.Clicks)),
                    LastSyncedAt = g.Max(x => x.LastSyncedAt)
                })
                .ToList();

            // Period totals are summed from the raw rows, not the daily items, so they don't pick
            // up the rounding applied to each day's CTR and CPC.
            var impressions = list.Sum(x => x.Impressions);
            var clicks = list.Sum(x => x.Clicks);
            var cost = list.Sum(x => x.Cost);
            var conversions = list.Sum(x => x.Conversions);
            var conversionValue = list.Sum(x => x.ConversionValue);
            // Blank currency codes are ignored. A set of rows that all lack a currency gives a
            // null CurrencyCode with IsMixedCurrency false.
            var currencies = DistinctCurrencies(list);

            return new AdsMetricSummaryItem
            {
                FromDate = from,
                ToDate = to,
                Impressions = impressions,
                Clicks = clicks,
                Cost = cost,
                CurrencyCode = currencies.Count == 1 ? currencies[0] : null,
                IsMixedCurrency = currencies.Count > 1,
                Conversions = conversions,
                ConversionValue = conversionValue,
                Ctr = SafeRatio(clicks, impressions) * 100m,
                Cpc = SafeDivide(cost, clicks),
                Cpa = conversions > 0 ? Math.Round(cost / conversions, 2) : 0m,
                Roas = cost > 0 ? Math.Round(conversionValue / cost, 4) : 0m,
                VideoViews = list.Sum(x => x.VideoViews),
                Daily = daily
            };
        }

        /// <summary>
        /// Groups raw rows by <c>EntityId</c> and summarises each group, so the
        /// caller gets one independent top-line roll-up per entity (several ad
        /// sets -> several summaries) in a single pass. Entities with zero rows
        /// are simply absent from the dictionary.
        /// </summary>
        public static Dictionary<Guid, AdsMetricSummaryItem> SummarizeByEntity(
            IEnumerable<AdsMetricDaily> rows, DateOnly from, DateOnly to)
        {
            // Because groups are built from existing rows, each group has at least one row and
            // Summarize never returns null here. The check only guards the dictionary.
            var result = new Dictionary<Guid, AdsMetricSummaryItem>();
            foreach (var group in rows.GroupBy(x => x.EntityId))
            {
                var summary = Summarize(group.ToList(), from, to);
                if (summary != null)
                {
                    result[group.Key] = summary;
                }
            }
            return result;
        }

        /// <summary>
        /// CTR as a 0-1 ratio. Zero impressions -> 0 (never NaN/throws).
        /// </summary>
        public static decimal SafeRatio(long numerator, long denominator)
        {
            // A negative denominator is treated like zero. The quotient is rounded to 6 places
            // before callers scale it, e.g. 3 clicks / 7 impressions = 0.428571, which gives a CTR
            // of 42.8571.
            if (denominator <= 0) return 0m;
            return Math.Round((decimal)numerator / denominator, 6);
        }

        /// <summary>
        /// Division that returns 0 instead of throwing/false-precision on a
        /// zero divisor. Used for CPC where the "right" neutral
        /// value when there is nothing to divide by is 0.
        /// </summary>
        public static decimal SafeDivide(decimal numerator, long denominator)
        {
            // Rounded to 2 places, e.g. cost 10.00 over 3 clicks = 3.33.
            if (denominator <= 0) return 0m;
            return Math.Round(numerator / denominator, 2);
        }

        /// <summary>
        /// Distinct compares codes with ordinal, case-sensitive matching, so "usd" and "USD" count
        /// as two currencies and set IsMixedCurrency.
        /// </summary>
        public static List<string> DistinctCurrencies(IEnumerable<AdsMetricDaily> rows)
        {
            return rows
                .Select(x => x.CurrencyCode)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();
        }
    }
}

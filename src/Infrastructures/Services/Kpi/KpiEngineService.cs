/*
 * Works out KPI actual values and scores. The constructor builds a lookup of actual-value
 * providers keyed by source code, ignoring case. `IsPointInTimeMetric` and `IsRatioMetric` ask the
 * matching provider only for automatic-query metrics with a registered code, and answer false
 * otherwise. `GetActualAsync` checks the same conditions, plus that the provider serves the
 * context's subject kind, and throws before delegating if any check fails. `CalculateScore` does
 * not use providers: it turns an actual value into a completion percent against the assignment's
 * target, then caps it, weights it and rounds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Điều phối tính toán KPI: map <see cref="KpiMetric.SourceCode"/> của một chỉ số sang đúng schema DB (provider),
    /// đọc giá trị thực tế, rồi quy đổi thành % hoàn thành và điểm trọng số.
    /// </summary>
    public class KpiEngineService : IKpiEngineService
    {
        /// <summary>% hoàn thành và điểm trọng số lưu 2 chữ số hiển thị, còn nội bộ giữ nguyên độ chính xác thập phân.</summary>
        private const int ScoreDecimals = 2;

        private readonly Dictionary<string, IKpiActualProvider> _providersByCode;

        public KpiEngineService(IEnumerable<IKpiActualProvider> providers)
        {
            // The ignore-case comparer also applies to the duplicate check below, so codes such as
            // "Sales" and "SALES" count as the same code and make the constructor throw.
            _providersByCode = new Dictionary<string, IKpiActualProvider>(StringComparer.OrdinalIgnoreCase);
            foreach (var provider in providers)
            {
                if (_providersByCode.ContainsKey(provider.Code))
                {
                    throw new InvalidOperationException(
                        $"Có hai {nameof(IKpiActualProvider)} cùng mã nguồn dữ liệu '{provider.Code}'. Kiểm tra lại phần đăng ký DI trong DependencyRegister.");
                }

                _providersByCode[provider.Code] = provider;
            }
        }

        /// <summary>
        /// `ToList` returns a new list, so later changes to the dictionary do not show up in a
        /// collection a caller already holds.
        /// </summary>
        public IReadOnlyCollection<string> RegisteredSourceCodes => _providersByCode.Keys.ToList();

        /// <summary>
        /// The blank check runs first because `Dictionary.ContainsKey` throws on a null key, and
        /// this method is also called with a metric's `SourceCode`.
        /// </summary>
        public bool IsSourceCodeRegistered(string sourceCode)
            => !string.IsNullOrWhiteSpace(sourceCode) && _providersByCode.ContainsKey(sourceCode);

        public bool IsPointInTimeMetric(KpiMetric metric)
        {
            // Manual metrics and unregistered codes return false here instead of throwing, unlike
            // `GetActualAsync`.
            if (metric.SourceType != KpiSourceType.AutomaticQuery || !IsSourceCodeRegistered(metric.SourceCode))
            {
                return false;
            }

            return _providersByCode[metric.SourceCode].IsPointInTime;
        }

        public bool IsRatioMetric(KpiMetric metric)
        {
            if (metric.SourceType != KpiSourceType.AutomaticQuery || !IsSourceCodeRegistered(metric.SourceCode))
            {
                return false;
            }

            return _providersByCode[metric.SourceCode].IsRatio;
        }

        public async Task<KpiActualResult> GetActualAsync(KpiMetric metric, KpiActualContext context)
        {
            if (metric.SourceType != KpiSourceType.AutomaticQuery)
            {
                throw new InvalidOperationException($"Chỉ số '{metric.Code}' lấy giá trị nhập tay, không có provider để tính tự động.");
            }

            if (!IsSourceCodeRegistered(metric.SourceCode))
            {
                throw new InvalidOperationException(
                    $"Chỉ số '{metric.Code}' trỏ tới mã nguồn dữ liệu '{metric.SourceCode}' chưa có provider nào phục vụ.");
            }

            var provider = _providersByCode[metric.SourceCode];
            // Each provider serves only one subject kind, so an employee metric asked for an
            // agency, or the reverse, is rejected before any query runs.
            if (provider.AppliesTo != context.SubjectKind)
            {
                throw new InvalidOperationException(
                    $"Chỉ số '{metric.Code}' tính cho {DescribeSubjectKind(provider.AppliesTo)}, " +
                    $"không tính được cho {DescribeSubjectKind(context.SubjectKind)}.");
            }

            var result = await provider.GetActualAsync(context);
            return result;
        }

        public KpiScore CalculateScore(KpiMetric metric, KpiAssignment assignment, decimal actualValue)
        {
            // A cap of zero or less becomes 0, so `capped` becomes `Math.Min(completion, 0)`,
            // which is 0, and the weighted score is 0 as well.
            var cap = assignment.CapPercent > 0 ? assignment.CapPercent : 0;

            // A target of zero or less would divide by zero in the higher-is-better branch, so
            // this returns zero scores with a reason instead.
            if (assignment.TargetValue <= 0)
            {
                return new KpiScore
                {
                    CompletionPercent = 0,
                    CappedCompletionPercent = 0,
                    WeightedScore = 0,
                    InvalidTargetReason = $"Chỉ tiêu giao là {assignment.TargetValue}, không phải số dương nên không chấm được % hoàn thành."
                };
            }

            decimal completion;
            if (metric.Direction == KpiDirection.LowerIsBetter)
            {
                // Inverse metric: target 5 and actual 4 give 125%. An actual of zero or less
                // cannot be divided by, so it gets the cap directly, which is the full capped
                // score.
                completion = actualValue <= 0
                    ? cap
                    : assignment.TargetValue / actualValue * 100;
            }
            else
            {
                // Target 100 and actual 80 give 80%.
                completion = actualValue / assignment.TargetValue * 100;
            }

            // A negative actual in the higher-is-better branch, or a negative cap from the
            // lower-is-better branch, would give a negative completion, so it is clamped to 0.
            if (completion < 0)
            {
                completion = 0;
            }

            var capped = Math.Min(completion, cap);
            // Weight is a percentage: weight 30 and capped 110 give 0.3 × 110 = 33. The unrounded
            // `capped` is used here, so only the stored outputs are rounded.
            var weighted = assignment.Weight / 100 * capped;

            return new KpiScore
            {
                CompletionPercent = Round(completion),
                CappedCompletionPercent = Round(capped),
                WeightedScore = Round(weighted),
            };
        }

        /// <summary>
        /// Midpoints round away from zero, so 12.345 becomes 12.35 and -12.345 becomes -12.35.
        /// </summary>
        private static decimal Round(decimal value) => Math.Round(value, ScoreDecimals, MidpointRounding.AwayFromZero);

        private static string DescribeSubjectKind(KpiSubjectKind kind)
            => kind == KpiSubjectKind.Employee ? "nhân viên" : "đơn vị";
    }
}

using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// FeeConfig rows win over <see cref="DefaultValues"/>. Among rows valid at the moment, the one
/// with the latest start wins (an open start counts as earliest), and a tie goes to the highest Id.
/// </summary>
public class FeeConfigProvider : IFeeConfigProvider
{
    /// <summary>Built-in values used while a parameter has no FeeConfig row.</summary>
    public static readonly IReadOnlyDictionary<string, decimal> DefaultValues =
        new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
        {
            ["VatRate"] = 0.08m,
            ["VolumetricDivisor"] = 6000m,
            ["CodFeeThreshold"] = 1_000_000m,
            ["CodFeeRate"] = 0.01m,
            ["InsuranceFeeRate"] = 0.01m,
            ["DefaultStepWeight"] = 500m,
            // No goods category: the fee check then prices from the general list (GoodsCategoryId null).
            ["DEFAULT_GOODS_CATEGORY_ID"] = 0m,
        };

    private readonly IRepository<FeeConfig> _repository;

    public FeeConfigProvider(IRepository<FeeConfig> repository)
    {
        _repository = repository;
    }

    public async Task<decimal> GetValueAsync(string code, DateTime? at = null)
    {
        var rows = await Candidates(code).ToListAsync();
        return Pick(code, rows, at ?? DateTime.Now);
    }

    public decimal GetValue(string code, DateTime? at = null)
        => Pick(code, Candidates(code).ToList(), at ?? DateTime.Now);

    private IQueryable<FeeConfig> Candidates(string code)
        => _repository.Query().AsNoTracking().Where(f => !f.IsDeleted && f.Code == code);

    private static decimal Pick(string code, List<FeeConfig> rows, DateTime at)
    {
        var row = rows
            .Where(f => (f.EffectiveFrom == null || f.EffectiveFrom <= at) && (f.EffectiveTo == null || f.EffectiveTo >= at))
            .OrderByDescending(f => f.EffectiveFrom ?? DateTime.MinValue)
            .ThenByDescending(f => f.Id)
            .FirstOrDefault();
        if (row != null) return row.Value;
        if (DefaultValues.TryGetValue(code, out var value)) return value;
        throw new KeyNotFoundException($"Chưa cấu hình tham số cước {code}");
    }
}

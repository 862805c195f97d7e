using Lada.Framework.DTO;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Merges goods lines of the same category and the same chosen attributes into one line whose
/// weight is the sum, so each distinct kind of goods is priced once.
/// </summary>
public static class GoodsLineGrouper
{
    public static List<GoodsLineModel> Merge(IEnumerable<GoodsLineModel> lines)
    {
        var merged = new List<GoodsLineModel>();
        var byKey = new Dictionary<string, GoodsLineModel>();
        foreach (var line in lines)
        {
            if (line == null) continue;
            var key = KeyOf(line);
            if (byKey.TryGetValue(key, out var existing))
            {
                existing.Weight += line.Weight;
                if (string.IsNullOrWhiteSpace(existing.Name)) existing.Name = line.Name;
                continue;
            }
            var copy = new GoodsLineModel
            {
                GoodsCategoryId = line.GoodsCategoryId,
                Weight = line.Weight,
                GoodsAttributes = line.GoodsAttributes,
                Name = line.Name,
            };
            byKey[key] = copy;
            merged.Add(copy);
        }
        return merged;
    }

    private static string KeyOf(GoodsLineModel line)
    {
        var attributes = (line.GoodsAttributes ?? new List<SelectedGoodsAttributeModel>())
            .OrderBy(a => a.AttributeId)
            .Select(a => $"{a.AttributeId}:{a.OptionId}:{string.Join(",", (a.OptionIds ?? new List<int>()).OrderBy(x => x))}:{a.ValueText}:{a.ValueNumber}");
        return $"{line.GoodsCategoryId}|{string.Join(";", attributes)}";
    }
}

using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// What a page built of blocks (a product, an internal news post, a template topic) may hold: the
/// block types, how many of each (while drafting and to publish) and the icons blocks may use.
/// </summary>
public sealed class BlockHostProfile
{
    public BlockHostProfile(string key, string label, string? publicPath,
        IReadOnlyList<ProductBlockType> allowedTypes,
        IReadOnlyList<BlockCountRule>? countRules = null,
        IReadOnlyList<BlockCountRule>? publishCountRules = null,
        IReadOnlyList<BlockIcon>? icons = null)
    {
        Key = key;
        Label = label;
        PublicPath = publicPath;
        AllowedTypes = allowedTypes;
        CountRules = countRules ?? [];
        PublishCountRules = publishCountRules ?? [];
        Icons = icons ?? [];
    }

    /// <summary>Name of the host (a topic's SystemName for template topics).</summary>
    public string Key { get; }
    /// <summary>How messages name the host ("trang sản phẩm" ...).</summary>
    public string Label { get; }
    /// <summary>Address of the public page the host is shown at; null when it has none of its own.</summary>
    public string? PublicPath { get; }
    public IReadOnlyList<ProductBlockType> AllowedTypes { get; }
    /// <summary>Limits that hold for every save.</summary>
    public IReadOnlyList<BlockCountRule> CountRules { get; }
    /// <summary>Further limits a page must meet to be published.</summary>
    public IReadOnlyList<BlockCountRule> PublishCountRules { get; }
    public IReadOnlyList<BlockIcon> Icons { get; }

    public bool Allows(ProductBlockType blockType) => AllowedTypes.Contains(blockType);

    /// <summary>The icon a payload value names (its key, case ignored); null when not in the set.</summary>
    public BlockIcon? FindIcon(string value) =>
        Icons.FirstOrDefault(i => string.Equals(i.Key, value?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The value a payload stores for an icon.</summary>
    public string IconValue(BlockIcon icon) => icon.Key;

    /// <summary>First breach of the save limits by the page's block types, or null.</summary>
    public string? ValidateComposition(IEnumerable<ProductBlockType> blockTypes) =>
        Check(CountRules, blockTypes.ToList(), checkMin: false);

    /// <summary>First breach of the save and publish limits, or null.</summary>
    public string? ValidatePublishComposition(IEnumerable<ProductBlockType> blockTypes)
    {
        var types = blockTypes.ToList();
        return Check(CountRules, types, checkMin: true) ?? Check(PublishCountRules, types, checkMin: true);
    }

    private string? Check(IReadOnlyList<BlockCountRule> rules, List<ProductBlockType> types, bool checkMin)
    {
        foreach (var rule in rules)
        {
            var count = types.Count(t => t == rule.BlockType);
            var name = EnumHelper.GetDescription(rule.BlockType);
            if (count > rule.Max)
                return $"{Label} chỉ được có tối đa {rule.Max} khối '{name}' (đang có {count})";
            if (checkMin && count < rule.Min)
                return $"{Label} cần ít nhất {rule.Min} khối '{name}' (đang có {count})";
        }
        return null;
    }
}

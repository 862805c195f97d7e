/*
 * Fingerprints a product page from its own fields and its non-deleted blocks, sorted by SortOrder
 * then Id. Each block adds its type number, its title and its payload.
 */
using Lada.Framework.Data.Domains.Cms;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>A product page shows its fields and its live blocks in order.</summary>
public class ProductFingerprint : IContentFingerprint<Product>
{
    public string Compute(Product entity) => Compute(entity, entity.ProductBlocks ?? []);

    /// <summary>
    /// Lets a caller hash a block set other than the one loaded on the entity; the one-argument
    /// form passes ProductBlocks, or no blocks when that is null.
    /// </summary>
    public string Compute(Product entity, IEnumerable<ProductBlock> blocks)
    {
        var parts = new List<string?>
        {
            entity.Name, entity.ShortDescription, entity.Description, entity.Thumbnail, entity.OgImage, entity.TOC
        };
        foreach (var block in blocks.Where(b => !b.IsDeleted).OrderBy(b => b.SortOrder).ThenBy(b => b.Id))
        {
            parts.Add(((int)block.BlockType).ToString());
            parts.Add(block.Title);
            parts.Add(block.Payload);
        }
        return ContentFingerprint.Hash(parts.ToArray());
    }
}

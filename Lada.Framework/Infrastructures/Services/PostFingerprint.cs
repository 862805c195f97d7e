/*
 * Fingerprints a post from its text and image fields plus its non-deleted FAQs, sorted by
 * DisplayOrder then Id so the hash does not depend on load order. Null Faqs count as none.
 */
using Lada.Framework.Data.Domains.Cms;

namespace Lada.Framework.Infrastructures.Services;

public class PostFingerprint : IContentFingerprint<Post>
{
    public string Compute(Post entity)
    {
        var parts = new List<string?>
        {
            entity.Title, entity.ShortDescription, entity.Description, entity.Thumbnail, entity.OgImage, entity.TOC
        };
        foreach (var faq in (entity.Faqs ?? []).Where(f => !f.IsDeleted).OrderBy(f => f.DisplayOrder).ThenBy(f => f.Id))
        {
            parts.Add(faq.Name);
            parts.Add(faq.AcceptedAnswer);
        }
        return ContentFingerprint.Hash(parts.ToArray());
    }
}

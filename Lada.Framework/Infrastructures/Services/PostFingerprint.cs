using Lada.Framework.Data.Domains.Cms;

namespace Lada.Framework.Infrastructures.Services;

public class PostFingerprint : IContentFingerprint<Post>
{
    public string Compute(Post entity) => ContentFingerprint.Hash(
        entity.Title, entity.ShortDescription, entity.Description, entity.Thumbnail, entity.OgImage,
        entity.TOC, entity.Faqs);
}

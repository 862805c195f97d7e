namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Hash of what a public page shows of an entity. A different hash means the page's content
/// changed (sitemap lastmod moves); edits of fields the page does not show leave it alone.
/// </summary>
public interface IContentFingerprint<in T>
{
    string Compute(T entity);
}

/*
 * SEO and URL record for one entity, with meta tags, slug, entity name and id, and sitemap
 * settings.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class UrlRecordItem : BaseItem<int>
    {
        public int Id { get; set; }
        public string? MetaTitle { get; set; }
        public string? MetaDescription { get; set; }
        public string? MetaKeywords { get; set; }
        public string? Slug { get; set; }
        public string? EntityName { get; set; }
        /// <summary>
        /// Two id fields, one int and one long, are both carried for the entity.
        /// </summary>
        public int EntityIdInt { get; set; }
        public long EntityIdLong { get; set; }
        /// <summary>
        /// Defaults to true, so a new record is included in the sitemap unless this is turned off.
        /// </summary>
        public bool IncludeInSiteMap { get; set; } = true;
        /// <summary>
        /// Priority and Frequency are nullable, so either can be left unset.
        /// </summary>
        public double? Priority { get; set; }
        public SitemapFrequency? Frequency { get; set; }
    }
}

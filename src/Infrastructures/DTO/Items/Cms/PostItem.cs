/*
 * Post summary for list views, with title, summary, status, creator, thumbnail and slug.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class PostItem
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public string ShortDescription { get; set; }

        public Lada.Framework.Data.Domains.Cms.PostStatus Status { get; set; }
        /// <summary>
        /// Settable, not derived from Status, so it must be filled in alongside Status.
        /// </summary>
        public string StatusStr { get; set; }

        /// <summary>
        /// The creation time is carried as preformatted text.
        /// </summary>
        public string CreatedTime { get; set; }

        public string CreatedBy { get; set; }
        public string Thumbnail { get; set; }
        public string Slug { get; set; }
    }
}

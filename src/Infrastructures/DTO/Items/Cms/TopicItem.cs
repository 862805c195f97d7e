/*
 * Topic summary with title, description, table of contents, creator and slug.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class TopicItem
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string TOC { get; set; }

        public string CreatedTime { get; set; }

        public string CreatedBy { get; set; }

        public string Slug { get; set; }
        /// <summary>
        /// Defaults to an empty string; the other strings have no initializer and stay null until
        /// set.
        /// </summary>
        public string SystemName { get; set; } = string.Empty;
    }
}

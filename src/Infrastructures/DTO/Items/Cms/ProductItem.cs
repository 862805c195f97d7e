/*
 * Product summary for list views; length limits on the text fields come from DataAnnotations
 * attributes.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class ProductItem
    {
        public int Id { get; set; }

        /// <summary>
        /// MaxLength is enforced only when DataAnnotations validation runs on the object.
        /// </summary>
        [MaxLength(1024)]
        public string Thumbnail { get; set; }

        [MaxLength(128)]
        public string Name { get; set; }

        [MaxLength(1024)]
        public string ShortDescription { get; set; }
        public bool IsFeatured { get; set; }

        /// <summary>
        /// The creation time is carried as preformatted text.
        /// </summary>
        public string CreatedTime { get; set; }

        public string CreatedBy { get; set; }
        public string Slug { get; set; }
    }
}

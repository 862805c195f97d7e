/*
 * A minimal id-and-name pair for a category entry.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    public class BaseCategoryItem
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }
}

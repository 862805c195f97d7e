/*
 * A minimal id-and-name pair for an app entry.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    public class AppItem
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }
}

/*
 * Minimal reference to a post category: its id and name.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class PostCategoryModel
{
    public int Id { get; set; }
    public string Name { get; set; }
}

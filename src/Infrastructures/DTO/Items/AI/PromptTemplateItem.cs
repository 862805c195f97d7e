/*
 * Holds a prompt template record with its text, category and active flag.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.AI;

public class PromptTemplateItem
{
    public int Id { get; set; }
    /// <summary>
    /// Name and Template have no initializer and start null despite their non-nullable type.
    /// </summary>
    public string Name { get; set; }
    public string Template { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public bool IsActive { get; set; }
    public string? Variables { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

/*
 * Holds an editable prompt template with its text, grouping and variables.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.AI;

public class PromptTemplateModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Template { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// Starts true, so a template is active unless set false.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string? Variables { get; set; }
}

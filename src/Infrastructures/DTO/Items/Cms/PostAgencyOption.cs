namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;

/// <summary>An agency a post may be written for, with whether its public page is out.</summary>
public class PostAgencyOption
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    /// <summary>Publish state of the agency's public profile; null when it has none.</summary>
    public int? PublishStatus { get; set; }
}

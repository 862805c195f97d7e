namespace Soldevel.BackEnd.Infrastructures.DTO.Models.AI;

/// <summary>Create or update of an AI provider; an empty ApiKey on update keeps the stored key.</summary>
public class AiProviderModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string ProviderType { get; set; }
    public string? BaseUrl { get; set; }
    public string? ApiKey { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
}

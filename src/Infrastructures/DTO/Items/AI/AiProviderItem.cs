/*
 * Holds one AI provider row for display.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.AI;

/// <summary>An AI provider as the screens list it; the key only masked.</summary>
public class AiProviderItem
{
    public int Id { get; set; }
    /// <summary>
    /// Name and ProviderType have no initializer, so they stay null until set despite their
    /// non-nullable type.
    /// </summary>
    public string Name { get; set; }
    public string ProviderType { get; set; }
    public string? BaseUrl { get; set; }
    public string? MaskedApiKey { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public int ModelCount { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

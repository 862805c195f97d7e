/*
 * Data-only result types with no behaviour: an image-generation outcome carrying an image URL
 * and/or Base64 data plus timing and the model used, a model descriptor tied to its provider by id
 * and name, and a model-sync summary.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.AI;

public class AiImageResult
{
    public bool Success { get; set; }
    public string? ImageUrl { get; set; }
    public string? Base64Data { get; set; }
    public string? ErrorMessage { get; set; }
    public long DurationMs { get; set; }
    public string? EnhancedPrompt { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, so readers of a result need no null check.
    /// </summary>
    public string ModelUsed { get; set; } = string.Empty;
}

public class AiModelInfo
{
    public string Id { get; set; } = string.Empty;
    public string OwnedBy { get; set; } = string.Empty;
    public long Created { get; set; }
    public int ProviderId { get; set; }
    public string ProviderName { get; set; } = string.Empty;
}

public class SyncModelsResult
{
    public bool Success { get; set; }
    public int ModelCount { get; set; }
    public string? Error { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
}

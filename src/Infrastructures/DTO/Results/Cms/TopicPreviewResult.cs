/*
 * Returns a preview path and an optional expiry alongside the BaseResult outcome.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

public class TopicPreviewResult : Lada.Framework.DTO.BaseResult
{
    public string Path { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
}

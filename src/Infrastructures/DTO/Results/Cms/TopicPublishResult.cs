/*
 * Adds a DraftChanged flag to the BaseResult outcome for topic publishing.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

public class TopicPublishResult : Lada.Framework.DTO.BaseResult
{
    public bool DraftChanged { get; set; }
}

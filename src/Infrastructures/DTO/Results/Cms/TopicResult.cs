/*
 * Carries a BaseResult outcome plus an integer Id for a topic.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

public class TopicResult : Lada.Framework.DTO.BaseResult
{
    public int Id { get; set; }
}

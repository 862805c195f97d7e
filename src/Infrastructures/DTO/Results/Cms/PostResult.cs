/*
 * Carries a BaseResult outcome plus an integer Id for a post.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

public class PostResult : Lada.Framework.DTO.BaseResult
{
    public int Id { get; set; }
}

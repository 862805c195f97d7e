/*
 * Carries a BaseResult outcome plus an integer Id for an endpoint.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;

public class EndpointsResult : Lada.Framework.DTO.BaseResult
{
    public int Id { get; set; }
}

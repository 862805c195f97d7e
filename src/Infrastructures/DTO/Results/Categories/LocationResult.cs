/*
 * Carries a BaseResult outcome plus an integer Id for a location.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;

public class LocationResult : Lada.Framework.DTO.BaseResult
{
    public int Id { get; set; }
}

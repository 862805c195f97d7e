/*
 * Carries a BaseResult outcome plus an integer Id for an agency.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;

public class AgencyResult : Lada.Framework.DTO.BaseResult
{
    public int Id { get; set; }
}

/*
 * Carries a BaseResult outcome plus an integer Id for a product.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

public class ProductResult : Lada.Framework.DTO.BaseResult
{
    public int Id { get; set; }
}

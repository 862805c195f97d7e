/*
 * Declares an empty product tag service with only a parameterless constructor.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

public class ProductTagService
{
	public ProductTagService()
	{
	}
}

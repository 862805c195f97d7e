/*
 * Inherits everything, including an int key, from BaseResultWithKey and adds nothing.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

public class CategoryResult : Lada.Framework.DTO.BaseResultWithKey<int>
{

}

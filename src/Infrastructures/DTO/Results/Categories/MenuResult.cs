namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Categories
{
    using Lada.Framework.DTO;

    /// <summary>
    /// Kết quả thao tác Menu.
    /// </summary>
    public class MenuResult : BaseResultWithKey<int>
    {
    }
}

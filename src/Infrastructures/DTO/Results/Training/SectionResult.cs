using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Training
{
    /// <summary>
    /// Adds no members to BaseResultWithKey&lt;int&gt;; it exists as a distinct type.
    /// </summary>
    public class SectionResult : BaseResultWithKey<int>
    {
    }
}

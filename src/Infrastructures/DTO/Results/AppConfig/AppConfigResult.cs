/*
 * Carries a configuration key, value and description, keyed by an int through BaseResultWithKey.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.AppConfig
{
    public class AppConfigResult : BaseResultWithKey<int>
    {
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        public string Description { get; set; } = "";
    }
}

/*
 * A key/value setting row whose three strings start empty rather than null.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.AppConfig;

/// <summary>A row of the setting list.</summary>
public class AppConfigItem : BaseItem<int>
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

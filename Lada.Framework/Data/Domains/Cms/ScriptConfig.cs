using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A script (analytics, chat widget ...) the public site puts into its pages.
/// </summary>
public class ScriptConfig : BaseEntityWithKey<int>
{
    public ScriptPosition Position { get; set; }
    public string? Name { get; set; }
    public string? ScriptContent { get; set; }
    public bool IsActive { get; set; }
    public string? Description { get; set; }
}

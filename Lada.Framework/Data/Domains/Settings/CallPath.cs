using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Settings;

/// <summary>One API call path of a version; the full address is the version's Domain followed by RelativePath.</summary>
public class CallPath : BaseEntityWithKey<int>
{
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int CallPathVersionId { get; set; }
    public virtual CallPathVersion CallPathVersion { get; set; }
}

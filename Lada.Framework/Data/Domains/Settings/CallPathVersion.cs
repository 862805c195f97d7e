using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Settings;

/// <summary>A named version (Version, Build, Domain) of the API that groups call paths; IsDefault marks the default one.</summary>
public class CallPathVersion : BaseEntityWithKey<int>
{
    public string Version { get; set; } = string.Empty;
    public string Build { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public virtual ICollection<CallPath> CallPaths { get; set; } = new List<CallPath>();
}

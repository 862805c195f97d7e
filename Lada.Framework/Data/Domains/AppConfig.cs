using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains;

/// <summary>One key-value setting of the application, read through the app config services (cache key "AppConfig:{Key}").</summary>
public class AppConfig : BaseEntityWithKey<int>
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string? Description { get; set; }
}

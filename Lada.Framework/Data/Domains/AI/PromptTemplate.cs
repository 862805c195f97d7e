using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.AI;

/// <summary>Mẫu prompt dùng lại được; {{input}} và các biến trong Variables được thay lúc gọi.</summary>
public class PromptTemplate : BaseEntityWithKey<int>
{
    public string Name { get; set; }
    public string Template { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Variables { get; set; }
}

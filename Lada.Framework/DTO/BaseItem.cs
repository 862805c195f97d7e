namespace Lada.Framework.DTO;

/// <summary>
/// A row as the screens read it: its key and the audit fields of the entity it comes from.
/// </summary>
public class BaseItem<TKey>
{
    public TKey Id { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public int CreatedBy { get; set; }
    public string CreatedByUserName { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; }
    public bool IsDeleted { get; set; }
}

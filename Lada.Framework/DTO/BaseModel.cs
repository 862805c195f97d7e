namespace Lada.Framework.DTO;

/// <summary>
/// Input of a create or update. The controllers fill the audit fields from the current user.
/// </summary>
public class BaseModel<TKey>
{
    public TKey Id { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public int CreatedBy { get; set; }
    public string CreatedByUserName { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; }
}

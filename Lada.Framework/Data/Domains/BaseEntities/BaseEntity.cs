namespace Lada.Framework.Data.Domains.BaseEntities;

/// <summary>
/// Audit fields every entity carries: who created and last updated the row, and when, plus the
/// soft-delete flag that <c>IRepository.Query</c> filters on.
/// </summary>
public abstract class BaseEntity
{
    public DateTimeOffset? CreatedTime { get; set; }
    public int CreatedBy { get; set; }
    public string? CreatedByUserName { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
    public int UpdatedBy { get; set; }
    public string? UpdatedByUserName { get; set; }
    public bool IsDeleted { get; set; }
}

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

/// <summary>
/// A customer with its ordering activity as of a date, one row of the activity procedure's result
/// (columns by name).
/// </summary>
public class CustomerActivityItem
{
    public int CustomerId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public int ManagerId { get; set; }
    public string ManagerUserName { get; set; } = string.Empty;
    public DateTimeOffset? LastOrderTime { get; set; }
    public int? DaysSinceLastOrder { get; set; }
    public int OrderCount { get; set; }
    public bool IsActive { get; set; }
}

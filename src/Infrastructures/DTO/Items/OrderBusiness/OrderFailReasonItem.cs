/*
 * Describes one order-failure reason with its name, a numeric Type plus separate display text,
 * whether media is required and under what title, sort position, active flag, and creation and
 * update audit fields.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.OrderBusiness;

public class OrderFailReasonItem
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public int Type { get; set; }

    public string TypeName { get; set; }
    public bool IsMediaRequired { get; set; }
    public string MediaTitle { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public string CreatedByUserName { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
    public string UpdatedByUserName { get; set; }
}

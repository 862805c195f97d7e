/*
 * Carries order ids paired with display positions, in a list that defaults to empty.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

public class ReorderModel
{
    public List<ReorderItem> Items { get; set; } = [];
}

public class ReorderItem
{
    public int OrderId { get; set; }
    public int DisplayOrder { get; set; }
}

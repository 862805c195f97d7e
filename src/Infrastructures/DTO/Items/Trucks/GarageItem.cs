using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

/// <summary>
/// Garage sửa chữa, bảo dưỡng xe.
/// </summary>
public class GarageItem : BaseItem<int>
{
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? ContactPerson { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; }
}

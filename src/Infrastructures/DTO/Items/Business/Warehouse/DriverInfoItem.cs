namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Warehouse;

/// <summary>
/// A driver with orders to hand in at the warehouse, as Inbound_GetDrivers returns it.
/// </summary>
public class DriverInfoItem
{
    public int UserId { get; set; }
    public string? FullName { get; set; }
    public string? UserName { get; set; }
    public string? PhoneNumber { get; set; }
    public int OrderCount { get; set; }
    public int TotalRecords { get; set; }
}

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;

/// <summary>
/// One staff member's workload on the deploy monitor, as Deploy_GetDriverMonitor returns it.
/// </summary>
public class DeployMonitorItem
{
    public int UserId { get; set; }
    public string? FullName { get; set; }
    public string? UserName { get; set; }
    public string? PhoneNumber { get; set; }
    public int AgencyId { get; set; }
    public string? AgencyName { get; set; }
    public int WaitPickUpCount { get; set; }
    public int PickingUpCount { get; set; }
    public int WaitDeliveryCount { get; set; }
    public int DeliveringCount { get; set; }
    public int ReturningCount { get; set; }
}

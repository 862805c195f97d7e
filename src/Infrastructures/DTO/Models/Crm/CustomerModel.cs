/*
 * Holds a customer's profile, contact channels, status, manager and user name. StatusStr is not
 * stored; each read computes it from Status through EnumHelper.GetDescription.
 */
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class CustomerModel : BaseModel<int>
{
    public int UserId { get; set; }
    public string FullName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string Address { get; set; } = "";
    public string Email { get; set; } = "";
    public string ZaloContact { get; set; } = "";
    public string FacebookContact { get; set; } = "";
    public CustomerStatus Status { get; set; } = CustomerStatus.Active;
    public string StatusStr => EnumHelper.GetDescription(Status);
    public int ManagerId { get; set; }
    /// <summary>
    /// Manager starts as a new StaffItem rather than null, even while ManagerId is still 0.
    /// </summary>
    public StaffItem? Manager { get; set; } = new();
    public string UserName { get; set; } = "";
    public bool UseCustomPriceList { get; set; }
}

/*
 * Describes one customer for CRM lists: contact details, status and its name, the managing user's
 * id and username, audit names and times, and whether a custom price list applies.
 */
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

public class CustomerItem
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string FullName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string Address { get; set; } = "";
    public string Email { get; set; } = "";
    public string ZaloContact { get; set; } = "";
    public string FacebookContact { get; set; } = "";
    public CustomerStatus Status { get; set; }
    public string? StatusName { get; set; }
    public int ManagerId { get; set; }
    public string? ManagerUsername { get; set; }
    /// <summary>
    /// UserName is nullable yet starts as an empty string.
    /// </summary>
    public string? UserName { get; set; } = "";
    public string? CreatedBy { get; set; }
    public string? UpdatedBy { get; set; }
    /// <summary>
    /// Times are plain strings, with separate Display strings beside them; this type neither
    /// formats nor fills either pair.
    /// </summary>
    public string? CreatedTime { get; set; }
    public string? UpdatedTime { get; set; }
    public string? CreatedTimeDisplay { get; set; }
    public string? UpdatedTimeDisplay { get; set; }

    public bool UseCustomPriceList { get; set; }
}

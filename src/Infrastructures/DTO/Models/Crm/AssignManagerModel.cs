/*
 * Carries a request to put one manager on one customer. Range checks require a positive Id and
 * ManagerId. The updater and name fields have no checks and default to empty strings.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class AssignManagerModel
{
    /// <summary>
    /// An Id that was never sent binds as 0, and the Range check rejects it.
    /// </summary>
    [Required(ErrorMessage = "Chưa có thông tin khách hàng")]
    [Range(1, int.MaxValue, ErrorMessage = "Thông tin khách hàng không hợp lệ")]
    public int Id { get; set; }

    [Required(ErrorMessage = "Chưa có thông tin người quản lý")]
    [Range(1, int.MaxValue, ErrorMessage = "Thông tin người quản lý không hợp lệ")]
    public int ManagerId { get; set; }

    public int UpdatedBy { get; set; }

    public string ManagerUserName { get; set; } = "";
    public string ManagerFullName { get; set; } = "";
    public string UpdatedByUserName { get; set; } = "";
}

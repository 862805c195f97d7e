/*
 * Carries a request to put one manager on many customers, listed by CustomerIds. ManagerId must be
 * positive; the updater fields have no checks.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class BulkAssignManagerModel
{
    [Required(ErrorMessage = "Danh sách khách hàng không được trống")]
    public List<int> CustomerIds { get; set; } = new();

    [Required(ErrorMessage = "Chưa có thông tin người quản lý")]
    [Range(1, int.MaxValue, ErrorMessage = "Thông tin người quản lý không hợp lệ")]
    public int ManagerId { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}

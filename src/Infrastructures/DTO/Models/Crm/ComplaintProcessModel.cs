/*
 * Carries the handling of one complaint. Id must be positive; the staff response and updater name
 * are unchecked strings that default to empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class ComplaintProcessModel
{
    [Required(ErrorMessage = "Chưa có thông tin khiếu nại")]
    [Range(1, int.MaxValue, ErrorMessage = "Thông tin khiếu nại không hợp lệ")]
    public int Id { get; set; }

    public int UpdatedBy { get; set; }
    public string StaffResponse { get; set; } = string.Empty;
    public string UpdatedByUserName { get; set; } = string.Empty;
}

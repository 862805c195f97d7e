/*
 * Carries the handling of one manager change request. Id must be positive and the note is capped
 * at 500 characters. NewManagerId has no check, so 0 passes.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class ManagerChangeRequestProcessModel
{
    [Required(ErrorMessage = "Chưa có thông tin yêu cầu")]
    [Range(1, int.MaxValue, ErrorMessage = "Thông tin yêu cầu không hợp lệ")]
    public int Id { get; set; }

    public int NewManagerId { get; set; }
    public int UpdatedBy { get; set; }

    [MaxLength(500, ErrorMessage = "Ghi chú tối đa 500 ký tự")]
    public string ProcessedNote { get; set; } = string.Empty;

    public string UpdatedByUserName { get; set; } = string.Empty;
}

/*
 * Carries an Id and a required recipient address, which must pass the email format check.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Email;

public class EmailTestSendModel
{
    [Required]
    public int Id { get; set; }

    [Required(ErrorMessage = "Email nhận thử là bắt buộc.")]
    [EmailAddress(ErrorMessage = "Email không hợp lệ.")]
    public string ToEmail { get; set; } = string.Empty;
}

/*
 * Carries a customer's new password, which must be present and at least six characters long.
 * CustomerId is unchecked.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class CustomerSetPasswordModel
{
    public int CustomerId { get; set; }

    [Required(ErrorMessage = "Mật khẩu không để trống")]
    [MinLength(6, ErrorMessage = "Mật khẩu tối thiểu 6 ký tự")]
    public string Password { get; set; } = "";
}

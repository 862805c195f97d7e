/*
 * Request that assigns a list of orders to a single user.
 */
using DataAnnotationsExtensions;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Business;

public class AssignModel : Lada.Framework.DTO.BaseModel<int>
{
    /// <summary>
    /// Required rejects a null list and MinLength(1) rejects an empty one; both give the same
    /// message.
    /// </summary>
    [Required(ErrorMessage = "Chưa chọn đơn hàng nào"), MinLength(1, ErrorMessage = "Chưa chọn đơn hàng nào")]
    public List<int> OrderIds { get; set; }
    /// <summary>
    /// Min(1) rejects the int default of 0, so omitting UserId fails.
    /// </summary>
    [Min(1, ErrorMessage = "Vui lòng chọn người dùng")]
    public int UserId { get; set; }
}

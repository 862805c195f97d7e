/*
 * Input for sending orders out of a warehouse to the next agency, recorded against a user.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Warehouses;

public class OutboundModel
{
    public int UserId { get; set; }
    public int NextAgencyId { get; set; }
    /// <summary>
    /// A null or empty OrderIds fails validation; the int ids default to 0 and are not checked
    /// here.
    /// </summary>
    [Required(ErrorMessage = "Chưa chọn đơn hàng nào"), MinLength(1, ErrorMessage = "Chưa chọn đơn hàng nào")]
    public List<int> OrderIds { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}

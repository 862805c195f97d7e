/*
 * Input for receiving orders into a warehouse, with optional weights in grams for each order.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Warehouses;

public class InboundModel
{
    /// <summary>
    /// Only OrderIds is validated, and a null or empty list fails; Weights has no attribute and may
    /// be null.
    /// </summary>
    [Required(ErrorMessage = "Chưa chọn đơn hàng nào"), MinLength(1, ErrorMessage = "Chưa chọn đơn hàng nào")]
    public List<int> OrderIds { get; set; }
    public int UpdatedBy { get; set; }
    public List<InboundWeightModel> Weights { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}

public class InboundWeightModel
{
    public int OrderId { get; set; }
    public int WeightGram { get; set; }
}

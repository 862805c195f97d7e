using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders.Exports;

/// <summary>
/// Thông tin về template xuất Excel
/// </summary>
public class OrderExportTemplateInfo
{
    /// <summary>
    /// Loại template
    /// </summary>
    public OrderExportTemplateType TemplateType { get; set; }

    /// <summary>
    /// Tên template
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Mô tả template
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Có hỗ trợ không
    /// </summary>
    public bool IsSupported { get; set; } = false;

    /// <summary>
    /// Số cột ước tính
    /// </summary>
    public int EstimatedColumns { get; set; } = 0;

    /// <summary>
    /// Các trường bao gồm quan trọng
    /// </summary>
    public List<string> RequiredIncludes { get; set; } = new();
}

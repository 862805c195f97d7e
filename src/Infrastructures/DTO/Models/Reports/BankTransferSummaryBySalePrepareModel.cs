using System.Collections.Generic;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Reports;

/// <summary>Model chuẩn bị dữ liệu cho màn hình Chuyển khoản theo Sale.</summary>
public class BankTransferSummaryBySalePrepareModel
{
    /// <summary>
    /// Options for the status filters. Both lists start empty, not null.
    /// </summary>
    public List<AppItem> StatusOptions { get; set; } = new();

    public List<AppItem> PhysicalStatusOptions { get; set; } = new();
}

using System.Collections.Generic;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Ma tran gia cho nhom hang (chi non-zone: Range, Route, Step).
/// Zone dùng GoodsCategoryPriceTable trực tiếp.
/// </summary>
public class GoodsCategoryPriceMatrixItem
{
    /// <summary>
    /// Price grid laid out as routes (Rows) by options (Columns).
    /// </summary>
    public int GoodsCategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public GoodsPricingMode PricingMode { get; set; }
    /// <summary>
    /// When false, Columns and Rows stay empty and Message can explain why.
    /// </summary>
    public bool HasPriceTable { get; set; }
    public PriceType PriceType { get; set; } = PriceType.Amount;
    public int? PriceAxisAttributeId { get; set; }
    public string? PriceAxisAttributeName { get; set; }
    /// <summary>
    /// Total cells in the grid, counted separately from the lists.
    /// </summary>
    public int CellCount { get; set; }
    public List<PriceMatrixColumnItem> Columns { get; set; } = new();
    public List<PriceMatrixRowItem> Rows { get; set; } = new();
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// One grid row per route, with its cells ordered to match Columns.
/// </summary>
public class PriceMatrixRowItem
{
    public int RouteId { get; set; }
    public string RouteName { get; set; } = string.Empty;
    public string RouteRange { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public List<PriceMatrixCellItem> Cells { get; set; } = new();
}

public class PriceMatrixCellItem
{
    /// <summary>
    /// Zero or less for a cell with no stored record yet, which makes DaKhoiTao false.
    /// </summary>
    public int Id { get; set; }
    public int RouteId { get; set; }
    public int OptionId { get; set; }
    public decimal Value { get; set; }
    public PriceType PriceType { get; set; } = PriceType.Amount;

    /// <summary>
    /// True khi ô đã có bản ghi gốc trong CSDL.
    /// </summary>
    public bool DaKhoiTao => Id > 0;
    /// <summary>
    /// Used only by the step mode.
    /// </summary>
    public int StepWeight { get; set; }
}

/// <summary>
/// Noi dung bang gia non-zone (Range/Route/Step), dung khi load modal tren client.
/// </summary>
public class GoodsCategoryPriceTableItem
{
    /// <summary>
    /// Summary only; the cells themselves are not part of this item.
    /// </summary>
    public int GoodsCategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public int CellCount { get; set; }
    public int RouteCount { get; set; }
    public GoodsPricingMode PricingMode { get; set; }
}

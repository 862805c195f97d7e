/*
 * Defines two package shapes. OrderPackageResponseItem carries a decimal weight with explicit
 * weight and dimension units and their descriptions. OrderPackageItem uses plain integers with no
 * units and adds a goods category name and a per-package goods-attribute list. Strings start empty
 * in the response item, while Code and Name in OrderPackageItem have no initializer and stay null
 * until set.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;

public class OrderPackageResponseItem: BaseItem<int>
{
    public int OrderId { get; set; }
    public string Picture { get; set; } = "";
    [MaxLength(64)]
    public string Code { get; set; } = "";
    [MaxLength(256)]
    public string Name { get; set; } = "";
    public string Note { get; set; } = "";       
    /// <summary>
    /// The units default to UnitOfWeight.g and UnitOfDistance.cm when not set, and the Description
    /// properties follow whatever unit is assigned.
    /// </summary>
    public UnitOfWeight WeightUnit { get; set; } = UnitOfWeight.g;
    public string WeightUnitDescription => WeightUnit.GetDescription();
    public decimal Weight { get; set; }
    public UnitOfDistance DimensionUnit { get; set; } = UnitOfDistance.cm;
    public string DimensionUnitDescription => DimensionUnit.GetDescription();
    public int Length { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    public int Quantity { get; set; }
    public decimal SubTotalWeight { get; set; }
    public int? GoodsCategoryId { get; set; }
    
}

public class OrderPackageItem: BaseItem<int>
{
    public int OrderId { get; set; }
        
    [MaxLength(64)]
    public string Code { get; set; }
        
    [MaxLength(256)]
    public string Name { get; set; }
    public int Weight { get; set; } = default!;
    public int Length { get; set; } = default!;
    public int Width { get; set; } = default!;
    public int Height { get; set; } = default!;

    public int Quantity { get; set; } = default!;
    
    /// <summary>
    /// SubTotalWeight is stored rather than computed from Weight and Quantity, so it only matches
    /// them if the builder sets it that way.
    /// </summary>
    public int SubTotalWeight { get; set; }

    public int? GoodsCategoryId { get; set; }

    public string GoodsCategoryName { get; set; } = string.Empty;
    public string Picture { get; set; } = "";

    public List<OrderGoodsAttributeItem> GoodsAttributes { get; set; } = new();
}

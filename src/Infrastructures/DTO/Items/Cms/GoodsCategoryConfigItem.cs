/*
 * Goods category settings as shown to the client: a pricing mode, an active flag and a list of
 * attributes, each with its type, unit, order and options. The name properties are computed on
 * each read from their enum values through EnumHelper.GetDescription.
 */
using System;
using System.Collections.Generic;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class GoodsCategoryConfigItem
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = string.Empty;
        public GoodsPricingMode PricingMode { get; set; }
        public string PricingModeName => EnumHelper.GetDescription(PricingMode);
        public bool IsActive { get; set; }
        public string? Note { get; set; }
        /// <summary>
        /// Stored on its own, not taken from Attributes.Count, so it stays meaningful when the
        /// Attributes list is left empty.
        /// </summary>
        public int AttributeCount { get; set; }
        public List<GoodsCategoryAttributeItem> Attributes { get; set; } = new();
        public DateTimeOffset? UpdatedTime { get; set; }
        public string UpdatedByUserName { get; set; } = string.Empty;
    }

    public class GoodsCategoryAttributeItem
    {
        public int Id { get; set; }
        /// <summary>
        /// ConfigId links an attribute back to the Id of its parent config.
        /// </summary>
        public int ConfigId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public GoodsAttributeType AttributeType { get; set; }
        public string AttributeTypeName => EnumHelper.GetDescription(AttributeType);
        public bool IsRequired { get; set; }
        public string? Unit { get; set; }
        public bool IsPriceAxis { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>
        /// Starts empty, so an attribute with no options enumerates as zero items.
        /// </summary>
        public List<GoodsAttributeOptionItem> Options { get; set; } = new();

    }
}

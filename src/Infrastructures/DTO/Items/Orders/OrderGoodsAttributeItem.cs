using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    /// <summary>
    /// One chosen goods attribute, tied to a package or to the whole order when OrderPackageId is
    /// null.
    /// </summary>
    public class OrderGoodsAttributeItem
    {
        public int Id { get; set; }
        public int? OrderPackageId { get; set; }

        /// <summary>
        /// Thuộc tính nào (Insurance, Cod, Fragile...)
        /// </summary>
        public int AttributeId { get; set; }

        public string AttributeName { get; set; } = string.Empty;

        /// <summary>
        /// Số / Chọn 1 / Bool
        /// </summary>
        public GoodsAttributeType AttributeType { get; set; }
        public string AttributeTypeName => AttributeType.GetDescription();

        /// <summary>
        /// Nếu là Option
        /// </summary>
        public int? OptionId { get; set; }
        public string? OptionLabel { get; set; }

        /// <summary>
        /// Giá thực tế tại thời điểm tạo đơn
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// Nhập text (Cod, Insurance, Remark…)
        /// </summary>
        public string? ValueText { get; set; }

        /// <summary>
        /// Nhập số (Cod amount, Insurance amount…)
        /// </summary>
        public decimal? ValueNumber { get; set; }

        /// <summary>
        /// Thứ tự hiển thị
        /// </summary>
        public int DisplayOrder { get; set; }
    }
}

using DataAnnotationsExtensions;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    /// <summary>
    /// Attribute checks run first. The DataAnnotations Validator calls Validate only after the
    /// property attributes pass.
    /// </summary>
    public class OrderPackageModel : IValidatableObject
    {
        /// <summary>Hình ảnh hàng hóa — URL/path</summary>
        public string Picture { get; set; } = "";
        /// <summary>Mã hàng hóa nội bộ</summary>
        public string Code { get; set; } = "";
        /// <summary>Tên hàng hóa</summary>
        [Required(ErrorMessage = "Tên hàng hóa không để trống")]
        public string Name { get; set; } = "";
        /// <summary>Ghi chú kiện hàng</summary>
        public string Note { get; set; } = "";
        /// <summary>
        /// Package id. It defaults to 0 when not supplied.
        /// </summary>
        public int Id { get; set; }
        /// <summary>Trọng lượng</summary>
        [Required(ErrorMessage = "Trọng lượng không để trống")]
        public decimal Weight { get; set; }
        /// <summary>Đơn vị trọng lượng (Gram/Kg/...)</summary>
        public UnitOfWeight WeightUnit { get; set; } = UnitOfWeight.Gram;
        /// <summary>Chiều dài</summary>
        public int Length { get; set; }
        /// <summary>Chiều rộng</summary>
        public int Width { get; set; }
        /// <summary>Chiều cao</summary>
        public int Height { get; set; }
        /// <summary>Đơn vị kích thước (Cm/mm/...)</summary>
        public UnitOfDistance DimensionUnit { get; set; } = UnitOfDistance.Cm;
        /// <summary>Số lượng</summary>
        [Min(minValue: 1, ErrorMessage = "Số lượng kiện phải lớn hơn 0")]
        public int Quantity { get; set; }
        /// <summary>Tổng trọng lượng</summary>
        public decimal SubTotalWeight { get; set; }
        /// <summary>Nhóm hàng hóa</summary>
        public int? GoodsCategoryId { get; set; }

        /// <summary>Thuộc tính hàng hóa (CSH, DHS...)</summary>
        public System.Collections.Generic.List<Lada.Framework.DTO.SelectedGoodsAttributeModel> GoodsAttributes { get; set; }

        /// <summary>
        /// Required on a decimal always passes because a value type is never null. Zero weight is
        /// caught here instead.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // A non-zero weight skips every dimension check. A zero weight yields one result for
            // each zero dimension. For example, weight 0 with L=0, W=5 and H=0 gives two results,
            // on Length and Height.
            if (Weight == 0)
            {
                if (Length == 0)
                    yield return new ValidationResult("Vui lòng nhập trọng lượng", ["Length"]);
                if (Width == 0)
                    yield return new ValidationResult("Vui lòng nhập trọng lượng", ["Width"]);
                if (Height == 0)
                    yield return new ValidationResult("Vui lòng nhập trọng lượng", ["Height"]);
            }
        }
    }
}

using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    /// <summary>
    /// Model dùng để gửi thông tin đơn vị đo (weight, dimension) đến frontend
    /// </summary>
    public class UnitInformation
    {
        /// <summary>
        /// Đơn vị đo khối lượng hiển thị trên frontend
        /// </summary>
        public string WeightUnit { get; set; } = "kg";

        /// <summary>
        /// Đơn vị đo kích thước hiển thị trên frontend
        /// </summary>
        public string DimensionUnit { get; set; } = "cm";

        /// <summary>
        /// Đơn vị đo khối lượng trong database
        /// </summary>
        public string DatabaseWeightUnit { get; set; } = "gram";

        /// <summary>
        /// Đơn vị đo kích thước trong database
        /// </summary>
        public string DatabaseDimensionUnit { get; set; } = "mm";

        /// <summary>
        /// Hệ số chuyển đổi khối lượng (DB / Display = ConversionFactor)
        /// Ví dụ: DB = gram, Display = kg, factor = 1000 (1 kg = 1000 gram)
        /// </summary>
        public int WeightConversionFactor { get; set; } = 1000;

        /// <summary>
        /// The database stores mm and the display uses cm, with 1 cm = 10 mm. So 25 cm is stored as
        /// 250. Weight works the same way, so 1.5 kg is stored as 1500 g.
        /// </summary>
        public int DimensionConversionFactor { get; set; } = 10;
    }


    /// <summary>
    /// Model dùng để cập nhật thông tin kiện hàng (OrderPackageModel)
    /// kèm thông tin đơn vị đo trong database và frontend
    /// </summary>
    public class UpdateOrderPackageWithUnitsModel
    {
        /// <summary>
        /// ID đơn hàng
        /// </summary>
        public int OrderId { get; set; }

        /// <summary>
        /// Danh sách kiện hàng với giá trị đơn vị hiển thị
        /// </summary>
        public List<OrderPackageResponseItem> Packages { get; set; } = new();

        /// <summary>
        /// Thông tin đơn vị đo để hiển thị và tính toán
        /// </summary>
        public UnitInformation UnitInfo { get; set; } = new();
    }
}

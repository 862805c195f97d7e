namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared
{
    /// <summary>
    /// Lat and Long are nullable, so a request can omit them. Method is a free string.
    /// </summary>
    public class UpdateOrderAddressCoordModel
    {
        /// <summary>ID của địa chỉ cần cập nhật tọa độ</summary>
        public int Id { get; set; }

        /// <summary>Vĩ độ mới (Latitute)</summary>
        public double? Lat { get; set; }

        /// <summary>Kinh độ mới (Longitude)</summary>
        public double? Long { get; set; }

        /// <summary>Phương thức lấy tọa độ (1: Người dùng, 2: Google Maps, 3: Track-Asia, 4: Bản đồ, 5: Kho)</summary>
        public string? Method { get; set; }

        /// <summary>ID người thực hiện cập nhật</summary>
        public int UpdatedBy { get; set; }
        public string UpdatedByUserName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds a map link URL. It defaults to empty rather than null.
    /// </summary>
    public class ResolveMapLinkModel
    {
        public string Url { get; set; } = string.Empty;
    }
}

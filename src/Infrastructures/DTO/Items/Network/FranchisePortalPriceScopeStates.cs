namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network
{
    // Chuỗi ổn định của BE gửi xuống FE; giá trị thô của service giữ nguyên trong API server-to-server và webhook.
    public static class FranchisePortalPriceScopeStates
    {
        // Không gửi chỉ khi lấy mẫu không lỗi nhưng tất cả đường đường đều dưới ngưỡng hiển thị.
        public const string None = "none";

        // Có điểm trước bé sau dưới hoặc bằng 1.5 tại ít nhất một tuyến đã đăng ký đơn cấp.
        public const string Below = "below";

        // Có cặp điểm-phường vượt 1.5 tại ít nhất một tuyến đã đăng ký đơn cấp.
        public const string Wards = "wards";
    }
}

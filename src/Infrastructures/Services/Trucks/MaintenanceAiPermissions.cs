namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    /// <summary>
    /// Tên quyền (role) dùng cho chức năng đọc phiếu bằng AI.
    /// </summary>
    public static class MaintenanceAiPermissions
    {
        /// <summary>Quyền cao nhất, bao gồm mọi quyền bên dưới.</summary>
        public const string Founder = "Founder";

        /// <summary>Quyền tạo/sửa phiếu bảo dưỡng.</summary>
        public const string MaintCreateOrUpdate = "Truck.TruckMaintCreateOrUpdate";

        /// <summary>Quyền quản lý loại linh kiện.</summary>
        public const string ComponentTypeManage = "Truck.ComponentTypeManage";

        /// <summary>Quyền phân quyền thuộc tính phiếu bảo dưỡng.</summary>
        public const string MaintAttrCreateOrUpdate = "Truck.TruckMaintAttrCreateOrUpdate";

        /// <summary>Quyền quản lý linh kiện.</summary>
        public const string ComponentManage = "Truck.ComponentManage";

        /// <summary>
        /// Thông báo hiển thị khi có quyền tạo phiếu nhưng AI chưa sẵn sàng.
        /// </summary>
        public const string DisabledMessage =
            "Đọc phiếu bằng AI đang tắt hoặc chưa cấu hình nhà cung cấp — dùng nút \"Đọc số liệu\".";

        /// <summary>
        /// Quyết định các cờ AI cho một bộ vai trò: AI sẵn sàng VÀ có quyền
        /// tạo phiếu thì "Đọc phiếu bằng AI" mở. Không có vai trò nào thì
        /// mọi cờ đều tắt.
        /// </summary>
        public static MaintenanceAiFlags Resolve(
            IReadOnlyCollection<string>? roles,
            bool aiReady)
        {
            // With no roles, every flag is false and no message is shown.
            if (roles == null || roles.Count == 0)
            {
                return new MaintenanceAiFlags(false, false, false, false, false, null);
            }

            bool founder = roles.Contains(Founder);
            // Founder turns on each permission on its own terms, without needing the specific
            // role.
            bool createOrUpdate = founder || roles.Contains(MaintCreateOrUpdate);
            // Loại linh kiện: cấp riêng, không phụ thuộc quyền tạo phiếu.
            bool componentType = founder || roles.Contains(ComponentTypeManage);
            bool attr = founder || roles.Contains(MaintAttrCreateOrUpdate);
            bool componentManage = founder || roles.Contains(ComponentManage);

            // Reading receipts with AI needs both the create/update permission and AI being ready.
            // For example, a Founder with aiReady = false gets false here.
            bool canUseAi = createOrUpdate && aiReady;

            // Thông báo chỉ hiện khi AI chưa sẵn sàng là lý do duy nhất.
            string? disabledMessage = createOrUpdate && !aiReady ? DisabledMessage : null;

            // The component-type permission fills both the second and third flags.
            return new MaintenanceAiFlags(
                canUseAi,
                componentType,
                componentType,
                attr,
                componentManage,
                disabledMessage);
        }
    }
}

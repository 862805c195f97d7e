namespace Soldevel.BackEnd.Infrastructures.DTO.Dashboards
{
    /// <summary>
    /// Toàn bộ bố cục dashboard - danh sách các zone và widget bên trong.
    /// </summary>
    public class DashboardLayoutItem
    {
        public List<DashboardZoneItem> Zones { get; set; } = new();
    }

    /// <summary>
    /// A dashboard zone. Its widgets are drawn in the order given by each widget's SortOrder.
    /// </summary>
    public class DashboardZoneItem
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        public bool IsCollapsed { get; set; }
        public List<DashboardWidgetInstanceItem> Widgets { get; set; } = new();
    }

    /// <summary>
    /// Payload khi thêm widget mới vào dashboard.
    /// </summary>
    public class AddWidgetModel
    {
        public int WidgetId { get; set; }
        /// <summary>ZoneId đích. Null = widget không thuộc zone nào.</summary>
        public int? ZoneId { get; set; }
    }

    /// <summary>
    /// Payload khi lưu cấu hình riêng của 1 widget instance.
    /// </summary>
    public class UpdateWidgetSettingsModel
    {
        /// <summary>
        /// Id of the widget instance, not of the widget type.
        /// </summary>
        public int Id { get; set; }
        /// <summary>JSON string - do client tự định nghĩa schema.</summary>
        public string Settings { get; set; }
    }

    /// <summary>
    /// Returns the id of the new widget instance so the client can refer to it later.
    /// </summary>
    public class AddWidgetResult : Lada.Framework.DTO.BaseResult
    {
        public int Id { get; set; }
    }

    /// <summary>Kết quả fetch data của 1 widget.</summary>
    public class WidgetDataResult : Lada.Framework.DTO.BaseResult
    {
        /// <summary>
        /// Thuộc tính widget.Code để FE biết render loại nào.
        /// Ví dụ: warehouse-sheet, top-groups, revenue-chart.
        /// </summary>
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// Data tùy theo widget.Code mà backend trả về.
        /// FE dùng Code để cast đúng kiểu.
        /// </summary>
        public object Data { get; set; }
    }
    /// <summary>Payload toàn bộ layout gửi lên để lưu.</summary>
    public class SaveLayoutModel
    {
        public List<SaveZoneModel> Zones { get; set; } = new();
    }

    /// <summary>
    /// When the layout is saved, the client sends the whole list of zones and widgets, including
    /// sort order and collapsed state.
    /// </summary>
    public class SaveZoneModel
    {
        public int Id { get; set; }
        public int SortOrder { get; set; }
        public bool IsCollapsed { get; set; }
        public string Title { get; set; } = string.Empty;
        public List<SaveWidgetModel> Widgets { get; set; } = new();
    }

    /// <summary>
    /// Id is the placed instance and WidgetId is the widget type. Settings holds client-defined
    /// JSON and may be null.
    /// </summary>
    public class SaveWidgetModel
    {
        /// <summary>
        /// Id names the placed instance; WidgetId names the widget type it is an instance of.
        /// </summary>
        public int Id { get; set; }
        public int WidgetId { get; set; }
        public int SortOrder { get; set; }
        public int Width { get; set; }
        public string? Settings { get; set; }
    }
    public class PermissionOptionItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}

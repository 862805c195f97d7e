namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    /// <summary>
    /// Item cho danh sách tên gọi khác (alias/synonym) của loại linh kiện
    /// </summary>
    public class TruckComponentTypeAliasItem
    {
        /// <summary>
        /// Alternative name by which a component type can be matched.
        /// </summary>
        public int Id { get; set; }

        public int ComponentTypeId { get; set; }

        public string ComponentTypeCode { get; set; } = string.Empty;

        public string ComponentTypeName { get; set; } = string.Empty;

        public string Alias { get; set; } = string.Empty;

        /// <summary>
        /// Raw value telling how the alias was added.
        /// </summary>
        public int Source { get; set; }

        public DateTimeOffset? CreatedTime { get; set; }

        /// <summary>
        /// Empty string rather than null when the creator is unknown.
        /// </summary>
        public string CreatedByUserName { get; set; } = string.Empty;
    }
}

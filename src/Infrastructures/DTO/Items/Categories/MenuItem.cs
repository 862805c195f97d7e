using Lada.Framework.Data.Domains.Categories;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    /// <summary>
    /// A menu row for lists: AppName, Kind and StatusStr are the enums' descriptions, AllowRoles
    /// has its surrounding commas stripped, times are display text and CreatedBy/UpdatedBy are
    /// user names.
    /// </summary>
    public class MenuItem
    {
        public int Id { get; set; }
        public string? Label { get; set; }
        public string? Url { get; set; }
        public string? IconClass { get; set; }
        public string? AllowRoles { get; set; }
        public string? Kind { get; set; }
        public int ParentId { get; set; }
        public string? ParentName { get; set; }
        public int MenuLevel { get; set; }
        public MenuStatus Status { get; set; }
        public string? StatusStr { get; set; }
        public int DisplayOrder { get; set; }
        public AppType AppType { get; set; }
        public string? AppName { get; set; }
        public string? CreatedTime { get; set; }
        public string? UpdatedTime { get; set; }
        public string? CreatedBy { get; set; }
        public string? UpdatedBy { get; set; }
    }
}

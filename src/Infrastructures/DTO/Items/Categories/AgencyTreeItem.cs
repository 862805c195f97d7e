namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    /// <summary>
    /// An agency in the flat tree list; Label carries one "|---" per level before the name.
    /// </summary>
    public class AgencyTreeItem
    {
        public int Id { get; set; }
        public string? Label { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public int ParentId { get; set; }
    }
}

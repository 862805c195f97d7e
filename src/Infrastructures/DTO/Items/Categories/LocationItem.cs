namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    /// <summary>
    /// A location row for lists: Type is the type's description, times are display text and
    /// CreatedBy/UpdatedBy are user names. City and District are filled by the search.
    /// </summary>
    public class LocationItem
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? Description { get; set; }
        public string? Prefix { get; set; }
        public string? CombinedName { get; set; }
        public byte Level { get; set; }
        public int LevelType { get; set; }
        public string? Type { get; set; }
        public int ParentId { get; set; }
        public string? City { get; set; }
        public string? District { get; set; }
        public int DisplayOrder { get; set; }
        public int AgencyId { get; set; }
        public decimal Surcharge { get; set; }
        public double Lat { get; set; }
        public double Long { get; set; }
        public string? CreatedTime { get; set; }
        public string? UpdatedTime { get; set; }
        public string? CreatedBy { get; set; }
        public string? UpdatedBy { get; set; }
    }
}

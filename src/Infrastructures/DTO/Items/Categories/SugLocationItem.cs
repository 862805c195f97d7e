/*
 * Carries one suggested location with its level, parent and coordinates.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    /// <summary>
    /// A location offered while typing an address.
    /// </summary>
    public class SugLocationItem
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Prefix { get; set; }
        public string? CombinedName { get; set; }
        /// <summary>
        /// Level is a byte, so it ranges from 0 to 255; ParentId is non-nullable and cannot be
        /// null.
        /// </summary>
        public byte Level { get; set; }
        public int ParentId { get; set; }
        public double Lat { get; set; }
        public double Long { get; set; }
    }
}

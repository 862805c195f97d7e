/*
 * An address entry with its id, city name, full address text and a numeric level.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    public class FullAddressItem
    {
        public int Id { get; set; }
        public string? CityName { get; set; }
        public string? FullAddress { get; set; }
        public int Level { get; set; }
    }
}

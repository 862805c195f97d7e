/*
 * Groups a truck's condition summary with its component rows; Truck may be null and Components
 * starts empty.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    public class TruckProfileItem
    {
        public TruckConditionItem? Truck { get; set; }

        public List<TruckComponentConditionItem> Components { get; set; } = [];
    }
}

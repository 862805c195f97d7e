/*
 * A named maintenance attribute that adds only Name to the base item's fields.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    public class TruckMaintAttributeItem : BaseItem<int>
    {
        public string? Name { get; set; }
    }
}

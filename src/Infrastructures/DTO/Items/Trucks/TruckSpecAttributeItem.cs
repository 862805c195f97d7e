/*
 * A named truck specification attribute with its base item fields.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

public class TruckSpecAttributeItem : BaseItem<int>
{
    public string Name { get; set; } = null!;
}

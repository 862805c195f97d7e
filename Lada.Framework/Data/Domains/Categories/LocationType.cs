using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// Classification of a location, shown through its description in lists.
/// </summary>
public enum LocationType
{
    [Description("Miền Bắc")]
    North = 1,
    [Description("Miền Trung")]
    Central = 2,
    [Description("Miền Nam")]
    South = 3,
    [Description("Thành phố")]
    City = 4,
    [Description("Thành phố trực thuộc trung ương")]
    Metropolis = 5,
    [Description("Thị trấn")]
    TownShip = 6,
    [Description("Phường")]
    Ward = 7,
}

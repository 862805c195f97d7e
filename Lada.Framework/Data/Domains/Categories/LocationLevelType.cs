using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// Which administrative scheme a location belongs to: the old three-level one (province,
/// district, ward) is 3, the two-level one after the mergers (province, ward) is 2, and 0 is
/// not yet classified. The other names are the code's aliases of those values.
/// </summary>
public enum LocationLevelType
{
    [Description("Chưa phân loại")]
    None = 0,
    [Description("2 cấp")]
    TwoLevel = 2,
    [Description("3 cấp")]
    ThreeLevel = 3,

    Wards = TwoLevel,
    Ward = TwoLevel,
    WardOrVillage = TwoLevel,
    NoneDistrict = TwoLevel,
    City = TwoLevel,
    District = ThreeLevel,
    City3Level = ThreeLevel,
}

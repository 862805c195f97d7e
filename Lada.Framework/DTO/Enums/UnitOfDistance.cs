namespace Lada.Framework.DTO.Enums;

/// <summary>
/// Unit a dimension is shown in. Dimensions are stored in millimetres.
/// </summary>
public enum UnitOfDistance
{
    Millimeter = 1,
    mm = Millimeter,
    Centimeter = 2,
    Cm = Centimeter,
    cm = Centimeter,
    Meter = 3,
    m = Meter
}

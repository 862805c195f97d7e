namespace Lada.Framework.DTO.Enums;

/// <summary>
/// Unit a weight is shown in. Weights are stored in grams.
/// </summary>
public enum UnitOfWeight
{
    Gram = 1,
    g = Gram,
    Kilogram = 2,
    kg = Kilogram
}

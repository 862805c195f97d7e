namespace Lada.Framework.DTO.Enums;

/// <summary>
/// Converts between the units the screens use (kilograms, centimetres) and the units stored
/// (grams, millimetres).
/// </summary>
public static class UnitConverter
{
    public static decimal ConvertWeightToGram(this decimal kilogram)
    {
        return kilogram * 1000m;
    }

    public static decimal ConvertWeightToKilogram(this decimal gram)
    {
        return gram / 1000m;
    }

    public static decimal ConvertWeightToKilogram(this int gram)
    {
        return gram / 1000m;
    }

    public static int ConvertDimensionToMillimeter(this int centimeter)
    {
        return centimeter * 10;
    }

    public static decimal ConvertDimensionToMillimeter(this decimal centimeter)
    {
        return centimeter * 10m;
    }

    /// <summary>Millimetres to whole centimetres, rounded half away from zero.</summary>
    public static int ConvertDimensionToCentimeter(this int millimeter)
    {
        return (int)Math.Round(millimeter / 10m, MidpointRounding.AwayFromZero);
    }

    public static decimal ConvertDimensionToCentimeter(this decimal millimeter)
    {
        return millimeter / 10m;
    }
}

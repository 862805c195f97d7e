namespace Lada.Framework.Data.Enums;

public enum AdsObjective
{
    Unknown = 0,
    Awareness = 1,
    Display = 2,
    Mixed = 3,
    Sales = 4,
    Search = 5,
    Shopping = 6,
    Traffic = 7,
    Video = 8,
}

namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// The search of a SmartTable request under its longer name.
/// </summary>
public class SmartTableSearch : Search
{
}

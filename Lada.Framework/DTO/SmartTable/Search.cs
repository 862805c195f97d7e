namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// Search of a SmartTable request. PredicateObject holds the screen's filter values as sent (a
/// JSON object); each service reads the keys it knows.
/// </summary>
public class Search
{
    public dynamic PredicateObject { get; set; }

    /// <summary>
    /// Whether SmartTableSearch pages the rows; off, it returns every match.
    /// </summary>
    public bool IsEnablePaging { get; set; }
}

using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// Search of a SmartTable request. PredicateObject holds the screen's filter values as sent (a
/// JSON object); each service reads the keys it knows, dynamically or as a JObject.
/// </summary>
public class Search
{
    private dynamic _predicateObject;

    /// <summary>
    /// A body read by System.Text.Json arrives as a JsonElement; it is turned into the JObject the
    /// services expect.
    /// </summary>
    public dynamic? PredicateObject
    {
        get => _predicateObject;
        set => _predicateObject = value is JsonElement element ? ToJToken(element) : value;
    }

    /// <summary>
    /// Whether SmartTableSearch pages the rows; off, it returns every match.
    /// </summary>
    public bool IsEnablePaging { get; set; }

    private static JToken ToJToken(JsonElement element)
    {
        return element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? null
            : JToken.Parse(element.GetRawText());
    }
}

using Newtonsoft.Json;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Values written to JSON text columns.
/// </summary>
public static class JsonHelper
{
    /// <summary>The value as compact JSON; null stays null rather than becoming "null".</summary>
    public static string Serialize(this object value)
    {
        return value == null ? null : JsonConvert.SerializeObject(value, Formatting.None);
    }
}

namespace Lada.Framework.DTO;

/// <summary>
/// A single number sent back as a JSON object (<c>{ "value": ... }</c>) rather than a bare value.
/// </summary>
public class BaseNumber<T> where T : struct
{
    public BaseNumber()
    {
    }

    public BaseNumber(T value)
    {
        Value = value;
    }

    public T Value { get; set; }
}

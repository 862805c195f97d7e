namespace Lada.Framework.DTO;

/// <summary>
/// Outcome of a create or update, carrying the key of the row it touched.
/// </summary>
public class BaseResultWithKey<TKey> : BaseResult
{
    public TKey Id { get; set; }
}

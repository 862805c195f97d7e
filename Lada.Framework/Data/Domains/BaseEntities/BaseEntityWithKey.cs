namespace Lada.Framework.Data.Domains.BaseEntities;

/// <summary>
/// An audited entity with a key of its own.
/// </summary>
public abstract class BaseEntityWithKey<TKey> : BaseEntity
{
    public TKey Id { get; set; }
}

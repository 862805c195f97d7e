/*
 * Wraps one DbSet of the shared LadaDbContext: reads through Query hide soft-deleted rows, and the
 * Async writes stage their change and call SaveChangesAsync at once. Inserts stamp creation time,
 * updates attach detached entities, and deletes set the SoftDelete<T> flag or remove the row.
 * Because SaveChangesAsync is the context's, it also writes any other changes pending on it. Add,
 * Update and Delete only stage; BeginTransaction joins a transaction already open on the context.
 */
using System.Linq.Expressions;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Lada.Framework.Data.Repositories;

/// <inheritdoc cref="IRepository{T}"/>
public class Repository<T> : IRepository<T> where T : class
{
    protected readonly LadaDbContext _context;
    protected readonly DbSet<T> _dbSet;

    public Repository(LadaDbContext context)
    {
        _context = context;
        _dbSet = context.Set<T>();
    }

    public LadaDbContext Context => _context;
    public DbSet<T> Collection => _dbSet;
    public IUnitOfWork UnitOfWork => _context;

    public virtual IQueryable<T> Query()
    {
        // NotDeleted is null for a type with no soft-delete filter, and the set is then returned
        // unfiltered.
        var notDeleted = SoftDelete<T>.NotDeleted;
        return notDeleted == null ? _dbSet : _dbSet.Where(notDeleted);
    }

    public virtual IQueryable<T> QueryAll() => _dbSet;

    public virtual async Task<T?> GetByIdAsync(object? id)
    {
        if (id == null) return null;
        // FindAsync looks in the change tracker before the database and reads _dbSet directly, so
        // a soft-deleted row is still found.
        return await _dbSet.FindAsync(ConvertKey(id));
    }

    public virtual T? GetById(object? id) => id == null ? null : _dbSet.Find(ConvertKey(id));

    public virtual Task<List<T>> GetAll() => Query().ToListAsync();

    public virtual Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate)
        => Query().FirstOrDefaultAsync(predicate);

    public virtual async Task<int> InsertAsync(T entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        StampCreation(entity);
        await _dbSet.AddAsync(entity);
        // The count is every row the context writes, not only this entity.
        return await _context.SaveChangesAsync();
    }

    public virtual async Task<int> InsertAsync(IEnumerable<T> entities)
    {
        // Enumerated once, so a lazy source runs a single time; an empty one returns 0 without a
        // save.
        var list = entities.ToList();
        if (list.Count == 0) return 0;
        list.ForEach(StampCreation);
        await _dbSet.AddRangeAsync(list);
        return await _context.SaveChangesAsync();
    }

    public virtual Task<int> InsertManyAsync(IEnumerable<T> entities) => InsertAsync(entities);

    public virtual async Task<long> InsertGetIdAsync(T entity)
    {
        await InsertAsync(entity);
        var entry = _context.Entry(entity);
        var key = entry.Metadata.FindPrimaryKey()
            ?? throw new InvalidOperationException($"{typeof(T).Name} has no primary key.");
        // Read after the save, once the database has set a generated key. Only the first key
        // column is used, and Convert.ToInt64 turns an int key 42 into 42L but throws on a Guid
        // key.
        return Convert.ToInt64(entry.Property(key.Properties[0].Name).CurrentValue);
    }

    public virtual Task<int> UpdateAsync(T entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        MarkModified(entity);
        return _context.SaveChangesAsync();
    }

    public virtual Task<int> UpdateAsync(IEnumerable<T> entities)
    {
        var list = entities.ToList();
        if (list.Count == 0) return Task.FromResult(0);
        foreach (var entity in list) MarkModified(entity);
        return _context.SaveChangesAsync();
    }

    public virtual Task<int> UpdateManyAsync(IEnumerable<T> entities) => UpdateAsync(entities);

    public virtual Task<int> DeleteAsync(T entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // A soft-delete type is saved as an update of its flag, not a DELETE.
        MarkDeleted(entity);
        return _context.SaveChangesAsync();
    }

    public virtual Task<int> DeleteAsync(IEnumerable<T> entities)
    {
        var list = entities.ToList();
        if (list.Count == 0) return Task.FromResult(0);
        foreach (var entity in list) MarkDeleted(entity);
        return _context.SaveChangesAsync();
    }

    public virtual Task<int> DeleteManyAsync(IEnumerable<T> entities) => DeleteAsync(entities);

    public virtual Task<int> RemoveAsync(T entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // Always a hard delete, even for types that have a soft-delete flag.
        _dbSet.Remove(entity);
        return _context.SaveChangesAsync();
    }

    public virtual Task<int> RemoveAsync(IEnumerable<T> entities)
    {
        var list = entities.ToList();
        if (list.Count == 0) return Task.FromResult(0);
        _dbSet.RemoveRange(list);
        return _context.SaveChangesAsync();
    }

    public virtual Task<int> SaveAsync(T entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // Update tracks an entity whose generated key is unset as Added, one with a key as Modified.
        _dbSet.Update(entity);
        // Unlike InsertAsync, an entity added this way gets no CreatedTime stamp.
        return _context.SaveChangesAsync();
    }

    /// <summary>
    /// This and the next three only stage; nothing is written until SaveChangesAsync, and Add
    /// stamps no CreatedTime.
    /// </summary>
    public virtual async Task AddAsync(T entity, CancellationToken cancellationToken = default)
        => await _dbSet.AddAsync(entity, cancellationToken);

    public virtual void Add(T entity) => _dbSet.Add(entity);

    public virtual void Update(T entity) => MarkModified(entity);

    public virtual void Delete(T entity) => MarkDeleted(entity);

    public virtual Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        => _context.SaveChangesAsync(cancellationToken);

    public virtual IDbContextTransaction BeginTransaction()
    {
        var current = _context.Database.CurrentTransaction;
        // A JoinedTransaction wraps the open transaction, since starting a second one on the same
        // context throws.
        return current != null ? new JoinedTransaction(_context.Database, current) : _context.Database.BeginTransaction();
    }

    public virtual async Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        var current = _context.Database.CurrentTransaction;
        return current != null
            ? new JoinedTransaction(_context.Database, current)
            : await _context.Database.BeginTransactionAsync(cancellationToken);
    }

    /// <summary>
    /// With a retrying strategy, EF Core requires a user-begun transaction to run inside the
    /// strategy's Execute call.
    /// </summary>
    public virtual IExecutionStrategy CreateExecutionStrategy() => _context.Database.CreateExecutionStrategy();

    /// <summary>
    /// Built on Query, so a batch update skips soft-deleted rows.
    /// </summary>
    public virtual BatchUpdateQuery<T> BatchUpdateQuery() => new(Query());

    /// <summary>
    /// A tracked entity is saved through change detection, so an update that changed nothing
    /// writes no row and reports 0; a detached one (loaded AsNoTracking or built by the caller) is
    /// attached as modified with its graph, new children (no key yet) being inserted.
    /// </summary>
    protected void MarkModified(T entity)
    {
        // Entities already tracked, even as Added or Deleted, keep their state here.
        if (_context.Entry(entity).State == EntityState.Detached)
            _dbSet.Update(entity);
    }

    /// <summary>Soft-deletes where the entity has an IsDeleted flag, removes the row otherwise.</summary>
    /// <summary>A row inserted without a creation time gets now (the lists show and sort by it).</summary>
    private static void StampCreation(T entity)
    {
        // Only BaseEntity rows are stamped, and a CreatedTime already set is kept.
        if (entity is Domains.BaseEntities.BaseEntity row)
            row.CreatedTime ??= Infrastructures.Helpers.DateTimeHelper.CurrentTime();
    }

    protected void MarkDeleted(T entity)
    {
        if (SoftDelete<T>.Flag is { } flag)
        {
            flag.SetValue(entity, true);
            // The flag change is saved through MarkModified: attached if detached, found by change
            // detection if tracked.
            MarkModified(entity);
        }
        else
        {
            _dbSet.Remove(entity);
        }
    }

    /// <summary>Brings a key given as another numeric type (a long for an int key) to the key's type.</summary>
    private object ConvertKey(object id)
    {
        // Only the first primary key property decides the type; a type missing from the model or
        // keyless passes the id through unchanged.
        var keyType = _context.Model.FindEntityType(typeof(T))?.FindPrimaryKey()?.Properties[0].ClrType;
        if (keyType == null || keyType.IsInstanceOfType(id)) return id;
        var target = Nullable.GetUnderlyingType(keyType) ?? keyType;
        // A string for a Guid key is parsed, throwing FormatException if malformed; other values
        // pass unchanged.
        if (target == typeof(Guid)) return id is string s ? Guid.Parse(s) : id;
        // E.g. a long 5 for an int key becomes int 5; a long above int.MaxValue makes
        // Convert.ChangeType throw OverflowException.
        return id is IConvertible ? Convert.ChangeType(id, target) : id;
    }
}

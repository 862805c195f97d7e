using System.Linq.Expressions;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Lada.Framework.Data.Repositories;

/// <summary>
/// Generic data access over <see cref="LadaDbContext"/>. The *Async write methods save at once and
/// return the number of rows written (an update of a tracked entity that changed nothing writes 0);
/// Add, AddAsync, Update and Delete only stage a change for <see cref="SaveChangesAsync"/>.
/// </summary>
public interface IRepository<T> where T : class
{
    LadaDbContext Context { get; }

    /// <summary>The entity's DbSet, for set-wide operations.</summary>
    DbSet<T> Collection { get; }

    /// <summary>The context seen as a unit of work: one SaveChangesAsync saves every staged change.</summary>
    IUnitOfWork UnitOfWork { get; }

    /// <summary>Rows not marked deleted (for entities that have IsDeleted); every row otherwise.</summary>
    IQueryable<T> Query();

    /// <summary>Rows not marked deleted that match the predicate.</summary>
    IQueryable<T> Query(Expression<Func<T, bool>> predicate) => Query().Where(predicate);

    /// <summary>Every row, those marked deleted included.</summary>
    IQueryable<T> QueryAll();

    /// <summary>The row with this key, soft-deleted or not; null for a null or unknown key.</summary>
    Task<T?> GetByIdAsync(object? id);
    T? GetById(object? id);
    Task<List<T>> GetAll();
    Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate);

    Task<int> InsertAsync(T entity);
    Task<int> InsertAsync(IEnumerable<T> entities);
    Task<int> InsertManyAsync(IEnumerable<T> entities);
    /// <summary>Inserts the entity and returns its generated key.</summary>
    Task<long> InsertGetIdAsync(T entity);

    Task<int> UpdateAsync(T entity);
    Task<int> UpdateAsync(IEnumerable<T> entities);
    Task<int> UpdateManyAsync(IEnumerable<T> entities);

    /// <summary>Marks the row deleted (IsDeleted) where the entity has that flag; removes it otherwise.</summary>
    Task<int> DeleteAsync(T entity);
    Task<int> DeleteAsync(IEnumerable<T> entities);
    Task<int> DeleteManyAsync(IEnumerable<T> entities);

    /// <summary>Removes the rows from the table, whatever their IsDeleted flag.</summary>
    Task<int> RemoveAsync(T entity);
    Task<int> RemoveAsync(IEnumerable<T> entities);

    /// <summary>Inserts a new entity (default key) or updates a stored one, and saves.</summary>
    Task<int> SaveAsync(T entity);

    /// <summary>Stages the entity for insertion; SaveChangesAsync (or the next saving call) writes it.</summary>
    Task AddAsync(T entity, CancellationToken cancellationToken = default);
    void Add(T entity);
    void Update(T entity);
    void Delete(T entity);
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a transaction on the context. Inside an open one it joins it: commit is left to the
    /// outer owner, and a rollback rolls the whole back.
    /// </summary>
    IDbContextTransaction BeginTransaction();
    Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default);

    IExecutionStrategy CreateExecutionStrategy();

    /// <summary>A set-based UPDATE with conditions, run in one statement.</summary>
    BatchUpdateQuery<T> BatchUpdateQuery();
}

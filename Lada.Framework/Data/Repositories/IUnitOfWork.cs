namespace Lada.Framework.Data.Repositories;

/// <summary>Saves every change staged on the context in one call, and runs work in one transaction.</summary>
public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>True while a transaction is open on the context.</summary>
    bool HasActiveTransaction { get; }

    /// <summary>
    /// Runs the work in a transaction and commits it when the work returns; an exception rolls it
    /// back. Inside an open transaction the work joins that one and the owner commits.
    /// </summary>
    Task<T> ExecuteTransactionAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken = default);

    Task ExecuteTransactionAsync(Func<CancellationToken, Task> work, CancellationToken cancellationToken = default);
}

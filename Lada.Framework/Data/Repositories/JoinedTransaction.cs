using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Lada.Framework.Data.Repositories;

/// <summary>
/// Handed out by BeginTransaction while a transaction is already open on the context: the work
/// joins the outer transaction. Commit and Dispose leave it to its owner; a rollback undoes the
/// whole outer transaction, so the owner's commit then fails instead of saving half the work.
/// </summary>
internal sealed class JoinedTransaction : IDbContextTransaction
{
    private readonly DatabaseFacade _database;
    private readonly IDbContextTransaction _outer;

    public JoinedTransaction(DatabaseFacade database, IDbContextTransaction outer)
    {
        _database = database;
        _outer = outer;
    }

    public Guid TransactionId => _outer.TransactionId;

    public void Commit() { }
    public Task CommitAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public void Rollback()
    {
        if (IsOpen) _outer.Rollback();
    }

    public Task RollbackAsync(CancellationToken cancellationToken = default)
        => IsOpen ? _outer.RollbackAsync(cancellationToken) : Task.CompletedTask;

    public void Dispose() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private bool IsOpen => ReferenceEquals(_database.CurrentTransaction, _outer);
}

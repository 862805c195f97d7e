namespace Lada.Framework.Data.Repositories;

/// <summary>Saves every change staged on the context in one call.</summary>
public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

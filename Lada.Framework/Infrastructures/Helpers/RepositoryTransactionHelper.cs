using Lada.Framework.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace Lada.Framework.Infrastructures.Helpers;

public static class RepositoryTransactionHelper
{
    /// <summary>
    /// Runs the work in one transaction on the repository's context (joining an open one), logs a
    /// failure under the operation's name and rethrows it, so the caller decides the reply.
    /// </summary>
    public static async Task<T> RunInTransactionAsync<TEntity, T>(IRepository<TEntity> repository,
        Func<CancellationToken, Task<T>> work, ILogger logger, string operationName,
        CancellationToken cancellationToken = default) where TEntity : class
    {
        try
        {
            return await repository.UnitOfWork.ExecuteTransactionAsync(work, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Giao dịch thất bại: {Operation}", operationName);
            throw;
        }
    }
}

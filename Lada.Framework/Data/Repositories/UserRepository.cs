/*
 * Adds nothing to the generic repository: every member comes from Repository<T>, offered under the
 * account repository interface.
 */
using Lada.Framework.Data.Mappings.DbContexts;

namespace Lada.Framework.Data.Repositories;

/// <inheritdoc cref="IUserRepository{T}"/>
public class UserRepository<T> : Repository<T>, IUserRepository<T> where T : class
{
    /// <summary>
    /// The context goes to the base unchanged; this class keeps no state of its own.
    /// </summary>
    public UserRepository(LadaDbContext context) : base(context)
    {
    }
}

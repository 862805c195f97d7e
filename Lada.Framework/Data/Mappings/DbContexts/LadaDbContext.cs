using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace Lada.Framework.Data.Mappings.DbContexts;

/// <summary>
/// The one database context: ASP.NET Identity (int keys), OpenIddict's entities and every domain's
/// entities. Each domain adds its DbSets in a partial file LadaDbContext.PART.cs and its mapping as
/// IEntityTypeConfiguration classes, which <see cref="OnModelCreating"/> picks up from this assembly.
/// </summary>
public partial class LadaDbContext
    : IdentityDbContext<User, Role, int, IdentityUserClaim<int>, UserRole, IdentityUserLogin<int>,
        IdentityRoleClaim<int>, IdentityUserToken<int>>, IUnitOfWork
{
    public LadaDbContext(DbContextOptions<LadaDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        if (Database.IsNpgsql()) modelBuilder.HasPostgresExtension("citext");
        modelBuilder.UseOpenIddict();
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(LadaDbContext).Assembly);
    }

    /// <summary>
    /// Text columns are nullable unless a mapping requires them, as in the SQL Server schema the
    /// code was written for (its writers leave many of them unset). On PostgreSQL text compares
    /// without case (citext), as SQL Server's collation does, which the code's searches rely on.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Conventions.Remove(typeof(NonNullableReferencePropertyConvention));
        if (Database.IsNpgsql()) configurationBuilder.Properties<string>().HaveColumnType("citext");
    }

    public bool HasActiveTransaction => Database.CurrentTransaction != null;

    public async Task<T> ExecuteTransactionAsync<T>(Func<CancellationToken, Task<T>> work,
        CancellationToken cancellationToken = default)
    {
        if (HasActiveTransaction) return await work(cancellationToken);

        // A retrying execution strategy (SQL Server's) only accepts a transaction opened inside
        // the retried block, so the whole unit runs there.
        var strategy = Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async ct =>
        {
            await using var transaction = await Database.BeginTransactionAsync(ct);
            var result = await work(ct);
            await transaction.CommitAsync(ct);
            return result;
        }, cancellationToken);
    }

    public Task ExecuteTransactionAsync(Func<CancellationToken, Task> work, CancellationToken cancellationToken = default)
        => ExecuteTransactionAsync(async ct =>
        {
            await work(ct);
            return true;
        }, cancellationToken);
}

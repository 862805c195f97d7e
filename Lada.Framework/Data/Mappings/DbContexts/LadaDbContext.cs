using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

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
        modelBuilder.UseOpenIddict();
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(LadaDbContext).Assembly);
    }
}

/*
 * Adds the shared Medias set to the partial LadaDbContext.
 */
using Lada.Framework.Data.Domains.Medias;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

public partial class LadaDbContext
{
    public DbSet<Media> Medias { get; set; }
}

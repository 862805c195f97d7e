using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

/// <summary>
/// Categories: agencies, locations, menus, distances and map ward lists.
/// </summary>
public partial class LadaDbContext
{
    public DbSet<Agency> Agencies { get; set; }
    public DbSet<Location> Locations { get; set; }
    public DbSet<Menu> Menus { get; set; }
    public DbSet<EndPoints> EndPoints { get; set; }
    public DbSet<MapWardList> MapWardLists { get; set; }
    public DbSet<MapWardListWard> MapWardListWards { get; set; }
}

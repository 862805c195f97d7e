/*
 * Adds the truck tables to the partial LadaDbContext: trucks and their media, activities, assets,
 * specifications, maintenance with garages and readings, and tracked components with aliases and
 * alerts.
 */
using Lada.Framework.Data.Domains.Trucks;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

public partial class LadaDbContext
{
    public DbSet<Truck> Trucks { get; set; }
    public DbSet<TruckMedia> TruckMedias { get; set; }
    public DbSet<TruckActivity> TruckActivities { get; set; }
    public DbSet<TruckActivityMedia> TruckActivityMedias { get; set; }
    public DbSet<TruckAsset> TruckAssets { get; set; }
    public DbSet<TruckSpecAttribute> TruckSpecAttributes { get; set; }
    public DbSet<TruckSpecification> TruckSpecifications { get; set; }
    public DbSet<TruckMaintAttribute> TruckMaintAttributes { get; set; }
    public DbSet<Garage> Garages { get; set; }
    public DbSet<TruckMaintenance> TruckMaintenances { get; set; }
    public DbSet<TruckMaintLink> TruckMaintLinks { get; set; }
    public DbSet<TruckMaintenanceMedia> TruckMaintenanceMedias { get; set; }
    public DbSet<TruckComponentType> TruckComponentTypes { get; set; }
    /// <summary>
    /// Aliases are a set apart from component types, so they are read and written without loading
    /// the types.
    /// </summary>
    public DbSet<TruckComponentTypeAlias> TruckComponentTypeAliases { get; set; }
    public DbSet<TruckComponent> TruckComponents { get; set; }
    public DbSet<TruckComponentAlert> TruckComponentAlerts { get; set; }
    /// <summary>
    /// Slip readings are a separate set from TruckMaintenances.
    /// </summary>
    public DbSet<TruckMaintenanceSlipReading> TruckMaintenanceSlipReadings { get; set; }
}

/*
 * Adds category, map, order failure reason and premise tables to the partial LadaDbContext; all of
 * them are read and saved through the same context instance and its change tracker.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.GoogleMap.PlaceAutocomplete;
using Lada.Framework.Data.Domains.OrderBusiness;
using Lada.Framework.Data.Domains.Premises;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

/// <summary>
/// Categories (agencies, locations, menus, distances, map ward lists), map place suggestions,
/// order failure reasons and premises.
/// </summary>
public partial class LadaDbContext
{
    public DbSet<Agency> Agencies { get; set; }
    public DbSet<Location> Locations { get; set; }
    public DbSet<Menu> Menus { get; set; }
    /// <summary>
    /// The entity type is itself plural, so property and type share the name EndPoints.
    /// </summary>
    public DbSet<EndPoints> EndPoints { get; set; }
    public DbSet<MapWardList> MapWardLists { get; set; }
    public DbSet<MapWardListWard> MapWardListWards { get; set; }
    public DbSet<PlacePrediction> PlacePredictions { get; set; }
    public DbSet<OrderFailReason> OrderFailReasons { get; set; }
    public DbSet<Premise> Premises { get; set; }
    public DbSet<PremiseFinancial> PremiseFinancials { get; set; }
    public DbSet<PremiseContact> PremiseContacts { get; set; }
    public DbSet<PremiseScore> PremiseScores { get; set; }
    /// <summary>
    /// Spelled PremiseScoringCriterias; code must use this name, and by convention the table takes
    /// it too.
    /// </summary>
    public DbSet<PremiseScoringCriteria> PremiseScoringCriterias { get; set; }
    public DbSet<PremiseScoringOption> PremiseScoringOptions { get; set; }
    public DbSet<PremiseMedia> PremiseMedias { get; set; }
}

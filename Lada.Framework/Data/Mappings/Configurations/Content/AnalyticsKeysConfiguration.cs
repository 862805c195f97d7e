/*
 * Maps the analytics star schema into the analytics database schema, with facts for shipments,
 * stops, complaints, fuel and hub events, several dimensions, a province code map and a load-run
 * table. Most classes set the table, choose the source row's id as key and fix decimal precision
 * for weights, hours and money. AiCallLog only gets cost precision.
 */
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Data.Domains.Analytics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Content;

// Facts and dimensions are keyed by the id of the row they copy (one fact a order, one dimension
// row a agency ...); the nightly loaders delete and insert them by that key.
public class AnalyticsShipmentFactConfiguration : IEntityTypeConfiguration<AnalyticsShipmentFact>
{
    public void Configure(EntityTypeBuilder<AnalyticsShipmentFact> builder)
    {
        builder.ToTable("ShipmentFact", "analytics");
        builder.HasKey(x => x.OrderId);
        // ValueGeneratedNever stops EF Core from treating a numeric single key as
        // database-generated, so each insert must supply OrderId itself.
        builder.Property(x => x.OrderId).ValueGeneratedNever();
        builder.Property(x => x.ActualWeightKg).HasPrecision(18, 3);
        builder.Property(x => x.ChargeWeightKg).HasPrecision(18, 3);
        // VatRate takes (9, 6): three digits before the point, as in 0.100000 for ten percent.
        builder.Property(x => x.VatRate).HasPrecision(9, 6);
        // Indexed for filtering shipment rows by load time.
        builder.HasIndex(x => x.LoadedAt);
    }
}

public class AnalyticsStopFactConfiguration : IEntityTypeConfiguration<AnalyticsStopFact>
{
    public void Configure(EntityTypeBuilder<AnalyticsStopFact> builder)
    {
        // No HasKey is set, so this fact uses EF Core's conventional key, unlike the facts keyed
        // by a source id.
        builder.ToTable("StopFact", "analytics");
        builder.Property(x => x.WeightKg).HasPrecision(18, 3);
        builder.Property(x => x.MaxChargeWeightKg).HasPrecision(18, 3);
        // Indexed for date-range queries over stops.
        builder.HasIndex(x => x.StopDate);
    }
}

public class AnalyticsComplaintFactConfiguration : IEntityTypeConfiguration<AnalyticsComplaintFact>
{
    public void Configure(EntityTypeBuilder<AnalyticsComplaintFact> builder)
    {
        builder.ToTable("ComplaintFact", "analytics");
        builder.HasKey(x => x.ComplaintId);
        builder.Property(x => x.ComplaintId).ValueGeneratedNever();
        // ResolveHours keeps two decimals, as in 36.50.
        builder.Property(x => x.ResolveHours).HasPrecision(18, 2);
        builder.Property(x => x.ChargeWeightKg).HasPrecision(18, 3);
    }
}

public class AnalyticsFuelFactConfiguration : IEntityTypeConfiguration<AnalyticsFuelFact>
{
    public void Configure(EntityTypeBuilder<AnalyticsFuelFact> builder)
    {
        builder.ToTable("FuelFact", "analytics");
        builder.HasKey(x => x.RefillId);
        // The same pattern as shipments: the refill's own id is supplied on insert, never
        // generated.
        builder.Property(x => x.RefillId).ValueGeneratedNever();
        builder.Property(x => x.Liters).HasPrecision(18, 3);
        // Liters and DistanceKm keep three decimals, as in 45.125.
        builder.Property(x => x.DistanceKm).HasPrecision(18, 3);
    }
}

public class AnalyticsDimAgencyConfiguration : IEntityTypeConfiguration<AnalyticsDimAgency>
{
    public void Configure(EntityTypeBuilder<AnalyticsDimAgency> builder)
    {
        builder.ToTable("DimAgency", "analytics");
        builder.HasKey(x => x.AgencyId);
        builder.Property(x => x.AgencyId).ValueGeneratedNever();
    }
}

public class AnalyticsDimLocationConfiguration : IEntityTypeConfiguration<AnalyticsDimLocation>
{
    public void Configure(EntityTypeBuilder<AnalyticsDimLocation> builder)
    {
        builder.ToTable("DimLocation", "analytics");
        builder.HasKey(x => x.LocationId);
        builder.Property(x => x.LocationId).ValueGeneratedNever();
        builder.Property(x => x.Surcharge).HasPrecision(18, 2);
    }
}

public class AnalyticsDimGoodsCategoryConfiguration : IEntityTypeConfiguration<AnalyticsDimGoodsCategory>
{
    public void Configure(EntityTypeBuilder<AnalyticsDimGoodsCategory> builder)
    {
        builder.ToTable("DimGoodsCategory", "analytics");
        builder.HasKey(x => x.CategoryId);
        builder.Property(x => x.CategoryId).ValueGeneratedNever();
    }
}

public class AnalyticsDimVehicleConfiguration : IEntityTypeConfiguration<AnalyticsDimVehicle>
{
    public void Configure(EntityTypeBuilder<AnalyticsDimVehicle> builder)
    {
        builder.ToTable("DimVehicle", "analytics");
        // Keyed by VehicleCode without ValueGeneratedNever, unlike the id-keyed dimensions; if the
        // key is a string, EF Core generates no value for it anyway.
        builder.HasKey(x => x.VehicleCode);
        builder.Property(x => x.MaxPayloadKg).HasPrecision(18, 3);
    }
}

public class AnalyticsDimRouteConfiguration : IEntityTypeConfiguration<AnalyticsDimRoute>
{
    public void Configure(EntityTypeBuilder<AnalyticsDimRoute> builder)
    {
        builder.ToTable("DimRoute", "analytics");
        builder.HasKey(x => x.RouteId);
        builder.Property(x => x.RouteId).ValueGeneratedNever();
        builder.Property(x => x.DistanceMinKm).HasPrecision(18, 3);
        // Both ends of the route distance range keep three decimals.
        builder.Property(x => x.DistanceMaxKm).HasPrecision(18, 3);
    }
}

public class AnalyticsDimPriceConfiguration : IEntityTypeConfiguration<AnalyticsDimPrice>
{
    public void Configure(EntityTypeBuilder<AnalyticsDimPrice> builder)
    {
        builder.ToTable("DimPrice", "analytics");
        builder.HasKey(x => x.PriceId);
        builder.Property(x => x.PriceId).ValueGeneratedNever();
        builder.Property(x => x.MinWeightKg).HasPrecision(18, 3);
        builder.Property(x => x.MaxWeightKg).HasPrecision(18, 3);
        builder.Property(x => x.StepWeightKg).HasPrecision(18, 3);
        // Weight bounds and steps keep three decimals, while the price Value keeps two.
        builder.Property(x => x.Value).HasPrecision(18, 2);
    }
}

public class AnalyticsDimFeeConfigConfiguration : IEntityTypeConfiguration<AnalyticsDimFeeConfig>
{
    public void Configure(EntityTypeBuilder<AnalyticsDimFeeConfig> builder)
    {
        builder.ToTable("DimFeeConfig", "analytics");
        builder.HasKey(x => x.FeeConfigId);
        builder.Property(x => x.FeeConfigId).ValueGeneratedNever();
        // Value keeps six decimals, so small rates such as 0.012500 survive.
        builder.Property(x => x.Value).HasPrecision(18, 6);
    }
}

public class AnalyticsProvinceCodeMapConfiguration : IEntityTypeConfiguration<AnalyticsProvinceCodeMap>
{
    public void Configure(EntityTypeBuilder<AnalyticsProvinceCodeMap> builder)
    {
        builder.ToTable("ProvinceCodeMap", "analytics");
        // OldCode is the primary key, so each old province code appears once in the map.
        builder.HasKey(x => x.OldCode);
    }
}

public class AiCallLogConfiguration : IEntityTypeConfiguration<AiCallLog>
{
    public void Configure(EntityTypeBuilder<AiCallLog> builder)
    {
        // Only the cost precision is set. Without ToTable the table keeps its conventional name
        // and is not placed in the analytics schema here.
        builder.Property(x => x.EstimatedCost).HasPrecision(18, 6);
    }
}

public class AnalyticsLoadRunConfiguration : IEntityTypeConfiguration<AnalyticsLoadRun>
{
    public void Configure(EntityTypeBuilder<AnalyticsLoadRun> builder)
    {
        // Only the table and schema are set; key and columns follow convention.
        builder.ToTable("LoadRun", "analytics");
    }
}

public class AnalyticsHubEventFactConfiguration : IEntityTypeConfiguration<AnalyticsHubEventFact>
{
    public void Configure(EntityTypeBuilder<AnalyticsHubEventFact> builder)
    {
        builder.ToTable("HubEventFact", "analytics");
        builder.Property(x => x.ChargeWeightKg).HasPrecision(18, 3);
        builder.Property(x => x.DwellHours).HasPrecision(18, 2);
        // Indexed for date-range queries over hub events; DwellHours keeps two decimals.
        builder.HasIndex(x => x.EventDate);
    }
}

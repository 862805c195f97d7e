/*
 * Adds the KPI tables to the partial LadaDbContext: metrics, assignments and results, bonus
 * policies with tiers and settings, periodic reviews and an audit log, all saved through the
 * shared context.
 */
using Lada.Framework.Data.Domains.Kpi;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

public partial class LadaDbContext
{
    public DbSet<KpiMetric> KpiMetrics { get; set; }
    public DbSet<KpiAssignment> KpiAssignments { get; set; }
    public DbSet<KpiResult> KpiResults { get; set; }
    public DbSet<KpiBonusPolicy> KpiBonusPolicies { get; set; }
    public DbSet<KpiBonusPolicyTier> KpiBonusPolicyTiers { get; set; }
    public DbSet<KpiBonusSetting> KpiBonusSettings { get; set; }
    public DbSet<KpiPeriodicReview> KpiPeriodicReviews { get; set; }
    public DbSet<KpiAuditLog> KpiAuditLogs { get; set; }
}

/*
 * Adds the franchise network tables to the partial LadaDbContext, listed alphabetically rather
 * than by area. Agency profile data, franchise leads, portal, price, settlement and wallet tables
 * and the internal price tables all share the one context, so related rows from several of them
 * can be staged and written by one SaveChanges call.
 */
using Lada.Framework.Data.Domains.Network;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

/// <summary>Franchise network: leads, portal, prices, settlement and ledger, wallets, agency profiles.</summary>
public partial class LadaDbContext
{
    public DbSet<AgencyChangeRequest> AgencyChangeRequests { get; set; }
    public DbSet<AgencyHour> AgencyHours { get; set; }
    public DbSet<AgencyHourException> AgencyHourExceptions { get; set; }
    public DbSet<AgencyMedia> AgencyMedias { get; set; }
    public DbSet<AgencyProfile> AgencyProfiles { get; set; }
    public DbSet<AgencyProfileAuditLog> AgencyProfileAuditLogs { get; set; }
    /// <summary>
    /// Profile versions, audit logs and slug history each have their own set, so history reads do
    /// not load the profile.
    /// </summary>
    public DbSet<AgencyProfileVersion> AgencyProfileVersions { get; set; }
    public DbSet<AgencyRoute> AgencyRoutes { get; set; }
    public DbSet<AgencySlugHistory> AgencySlugHistories { get; set; }
    public DbSet<AgencyStaffDisplay> AgencyStaffDisplays { get; set; }
    public DbSet<AgencyWebEvent> AgencyWebEvents { get; set; }
    /// <summary>
    /// Web events and their daily rows are separate sets, so daily figures are read without
    /// scanning the raw events.
    /// </summary>
    public DbSet<AgencyWebEventDaily> AgencyWebEventDailies { get; set; }
    public DbSet<FranchiseBusinessPlanSetting> FranchiseBusinessPlanSettings { get; set; }
    public DbSet<FranchiseLead> FranchiseLeads { get; set; }
    public DbSet<FranchiseLeadHistory> FranchiseLeadHistories { get; set; }
    public DbSet<FranchiseLedgerIssue> FranchiseLedgerIssues { get; set; }
    public DbSet<FranchisePackageTier> FranchisePackageTiers { get; set; }
    public DbSet<FranchisePortalAccessCode> FranchisePortalAccessCodes { get; set; }
    public DbSet<FranchisePortalAccessHistory> FranchisePortalAccessHistories { get; set; }
    public DbSet<FranchisePortalAccessPriceItem> FranchisePortalAccessPriceItems { get; set; }
    public DbSet<FranchisePortalAccessSection> FranchisePortalAccessSections { get; set; }
    public DbSet<FranchisePortalChatMessage> FranchisePortalChatMessages { get; set; }
    public DbSet<FranchisePortalEvent> FranchisePortalEvents { get; set; }
    public DbSet<FranchisePortalFile> FranchisePortalFiles { get; set; }
    public DbSet<FranchisePortalSection> FranchisePortalSections { get; set; }
    public DbSet<FranchisePortalVisit> FranchisePortalVisits { get; set; }
    public DbSet<FranchisePriceLine> FranchisePriceLines { get; set; }
    /// <summary>
    /// Price versions and price lines are separate sets, so lines can be queried by version without
    /// loading the version row.
    /// </summary>
    public DbSet<FranchisePriceVersion> FranchisePriceVersions { get; set; }
    public DbSet<FranchiseSettlement> FranchiseSettlements { get; set; }
    public DbSet<FranchiseSettlementTotal> FranchiseSettlementTotals { get; set; }
    public DbSet<FranchiseTierVolume> FranchiseTierVolumes { get; set; }
    public DbSet<FranchiseWallet> FranchiseWallets { get; set; }
    public DbSet<FranchiseWalletConfigChange> FranchiseWalletConfigChanges { get; set; }
    public DbSet<FranchiseWalletDeposit> FranchiseWalletDeposits { get; set; }
    /// <summary>
    /// Wallet entries, deposits, withdrawals and config changes are each a set apart from
    /// FranchiseWallets, saved through the same context.
    /// </summary>
    public DbSet<FranchiseWalletEntry> FranchiseWalletEntries { get; set; }
    public DbSet<FranchiseWalletWithdrawal> FranchiseWalletWithdrawals { get; set; }
    public DbSet<InternalPriceCell> InternalPriceCells { get; set; }
    public DbSet<InternalPriceVersion> InternalPriceVersions { get; set; }
    /// <summary>
    /// Version scopes are their own set beside InternalPriceVersions and InternalPriceCells.
    /// </summary>
    public DbSet<InternalPriceVersionScope> InternalPriceVersionScopes { get; set; }
}

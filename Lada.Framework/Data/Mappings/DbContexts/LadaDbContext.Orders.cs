/*
 * Adds the order, reward and penalty, and promotion tables to the partial LadaDbContext in three
 * blank-line groups; an order's split rows (Fin, Ops, addresses, packages, tracks, fee lines) are
 * separate sets on the same context, so they can be staged with the order and saved in one
 * SaveChanges call.
 */
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Domains.Rewards;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

/// <summary>
/// Orders, rewards and promotions.
/// </summary>
public partial class LadaDbContext
{
    public DbSet<Order> Orders { get; set; }
    public DbSet<OrderFin> OrderFins { get; set; }
    /// <summary>
    /// The property is OrderOps, the same as the type name, not a plural.
    /// </summary>
    public DbSet<OrderOps> OrderOps { get; set; }
    public DbSet<OrderAddress> OrderAddresses { get; set; }
    public DbSet<OrderPackage> OrderPackages { get; set; }
    public DbSet<OrderTrack> OrderTracks { get; set; }
    public DbSet<OrderTimeTrack> OrderTimeTracks { get; set; }
    public DbSet<OrderGoodsAttribute> OrderGoodsAttributes { get; set; }
    public DbSet<OrderFeeLine> OrderFeeLines { get; set; }
    public DbSet<FeeConfig> FeeConfigs { get; set; }

    public DbSet<AutoPenaltyConfig> AutoPenaltyConfigs { get; set; }
    public DbSet<AutoPenaltyLevel> AutoPenaltyLevels { get; set; }
    public DbSet<RewardPenaltyTicket> RewardPenaltyTickets { get; set; }
    public DbSet<UserCashViolation> UserCashViolations { get; set; }
    /// <summary>
    /// ConfigAuditLogs is declared with the reward and penalty group.
    /// </summary>
    public DbSet<ConfigAuditLog> ConfigAuditLogs { get; set; }

    public DbSet<PromotionProgram> PromotionPrograms { get; set; }
    public DbSet<PromotionCode> PromotionCodes { get; set; }
    public DbSet<PromotionCondition> PromotionConditions { get; set; }
    public DbSet<PromotionRewardRule> PromotionRewardRules { get; set; }
    public DbSet<PromotionUsageLog> PromotionUsageLogs { get; set; }
    public DbSet<PromotionWallet> PromotionWallets { get; set; }
    public DbSet<PromotionWalletLog> PromotionWalletLogs { get; set; }
}

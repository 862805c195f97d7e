/*
 * Declares these sets on the partial LadaDbContext in blank-line groups per area; each is a
 * separate table by convention, read and saved through the one shared context.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Dashboards;
using Lada.Framework.Data.Domains.Email;
using Lada.Framework.Data.Domains.ErrorReports;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Notifications;
using Lada.Framework.Data.Domains.Settings;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

/// <summary>Settings, e-mail, error reports, notifications, dashboards and user tracks.</summary>
public partial class LadaDbContext
{
    public DbSet<AppConfig> AppConfigs { get; set; }
    public DbSet<CallPath> CallPaths { get; set; }
    /// <summary>
    /// A call path and its versions are separate sets, so versions are queried without loading the
    /// path.
    /// </summary>
    public DbSet<CallPathVersion> CallPathVersions { get; set; }

    public DbSet<EmailAccount> EmailAccounts { get; set; }
    public DbSet<EmailLog> EmailLogs { get; set; }

    public DbSet<ErrorReport> ErrorReports { get; set; }
    public DbSet<ErrorReportMedia> ErrorReportMedias { get; set; }

    public DbSet<Notification> Notifications { get; set; }
    /// <summary>
    /// Notifications and per-user notification rows are separate sets, so per-user rows can be read
    /// or written without loading the notification.
    /// </summary>
    public DbSet<UserNotification> UserNotifications { get; set; }
    public DbSet<NotificationCategory> NotificationCategories { get; set; }
    public DbSet<NotificationPreference> NotificationPreferences { get; set; }
    public DbSet<DeviceToken> DeviceTokens { get; set; }

    public DbSet<DashboardWidget> DashboardWidgets { get; set; }
    public DbSet<DashboardWidgetPermission> DashboardWidgetPermissions { get; set; }
    public DbSet<UserDashboardZone> UserDashboardZones { get; set; }
    public DbSet<UserDashboardWidget> UserDashboardWidgets { get; set; }

    public DbSet<UserTrack> UserTracks { get; set; }
}

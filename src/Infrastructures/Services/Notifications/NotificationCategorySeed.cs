/*
 * Inserts the built-in set of notification categories into the database without touching any that
 * already exist. SeedAsync reads the SystemName of every stored category and asks
 * GetDefaultCategories for a freshly built list. It keeps only the entries whose SystemName is not
 * yet stored, and adds them in a single save. SystemName is the only matching key, so running the
 * seed again adds just the missing names. Rows already in the table keep their old display names,
 * templates and settings even when the definitions below change.
 */
using Lada.Framework.Data.Domains.Notifications;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Notifications;

/// <summary>
/// Seed dữ liệu mặc định cho Notification Categories
/// Sử dụng để khởi tạo các danh mục thông báo khi chạy migration hoặc deploy
/// </summary>
public static class NotificationCategorySeed
{
    /// <summary>
    /// Seed các Notification Categories mặc định
    /// </summary>
    public static async Task SeedAsync(LadaDbContext context)
    {
        // Only the SystemName column is projected and loaded into memory, because matching needs
        // nothing else and full entities would be tracked for no reason. The read covers every row
        // in the table, whatever its IsActive value, so a deactivated category still counts as
        // present and is never re-inserted or reactivated here. On an empty table the list is
        // empty, and every default passes the filter below.
        var existingSystemNames = await context.NotificationCategories
            .Select(c => c.SystemName)
            .ToListAsync();

        // The filter runs in memory against the loaded list, with ordinary case-sensitive string
        // equality. A stored "order_created" would therefore not match "ORDER_CREATED", and the
        // default would be inserted beside it. Example: the table holds 18 of the 19 defaults and
        // lacks only LEAD_REGISTERED, so categoriesToAdd holds that one entry. The filter does not
        // remove duplicates inside the default list itself, so two entries with the same
        // SystemName would both be inserted.
        var categoriesToAdd = GetDefaultCategories()
            .Where(c => !existingSystemNames.Contains(c.SystemName))
            .ToList();

        // When every default already exists, the method returns without calling SaveChangesAsync.
        // That skips a database round trip. It also means any other pending changes the caller has
        // on this context are not flushed by the seed in that case.
        if (categoriesToAdd.Any())
        {
            // AddRange only marks the new entities as Added in the change tracker. No SQL runs
            // until the save on the next line, so nothing is written if the method stops before
            // reaching it.
            context.NotificationCategories.AddRange(categoriesToAdd);
            // One SaveChangesAsync call writes all missing categories together. It also commits
            // any other changes already tracked by the same context, so the caller controls what
            // else gets saved. No exception is caught here, and a failure reaches the caller of
            // SeedAsync.
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Danh sách các Notification Categories mặc định
    /// </summary>
    private static List<NotificationCategory> GetDefaultCategories()
    {
        // The clock is read once, so every category built in this call shares the same UTC
        // CreatedTime rather than differing by microseconds. Only the entries that survive the
        // filter are saved, and each stored row records the time of the seeding run that first
        // inserted it.
        var now = DateTimeOffset.UtcNow;

        // The entries are grouped by GroupName, and SortOrder leaves gaps between groups: order
        // uses 1 to 7, finance 10 to 13, hr 20 to 22, promotion 30 and 31, system 40 and 41, crm
        // 50. DRIVER_DEPOSIT_CREATED sits last in the list but carries SortOrder 13, which places
        // it in the finance run after PAYMENT_TRANSFER at 12. Position in this list is therefore
        // not the ordering value, and a new entry should take an unused number inside its group's
        // range. TargetAudience is a comma-separated list of audience names such as
        // "admin,shop,driver", and the two system entries use "all". DefaultPriority ranges from 0
        // to 3 across the set. ORDER_DELIVERING and PROMOTION_NEW use 0, and SYSTEM_MAINTENANCE
        // uses 3. The two system entries set no DefaultActionUrlTemplate, so that property keeps
        // whatever default the entity type gives it.
        return new List<NotificationCategory>
        {
            // ========== ORDER NOTIFICATIONS ==========
            new()
            {
                // SystemName is the identity the seed checks, so renaming one here does not update
                // the stored row. On the next run the new name is inserted as a separate category
                // and the old one stays. The template strings mark fields with double-brace tokens
                // such as {{OrderCode}} and {{OrderId}}, and each template uses its own set of
                // names, for example {{ReceiverName}} for delivery or {{Reason}} for returns and
                // cancellations. Editing any template or label of a name that already exists in
                // the database has no effect there, because seeding only inserts missing
                // categories.
                SystemName = "ORDER_CREATED",
                DisplayName = "Đơn hàng mới",
                Description = "Thông báo khi có đơn hàng mới được tạo",
                GroupName = "order",
                GroupDisplayName = "Đơn hàng",
                Icon = "bi-box-seam",
                Color = "#0d6efd",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Đơn hàng mới {{OrderCode}}",
                DefaultContentTemplate = "Đơn hàng {{OrderCode}} đã được tạo bởi {{CreatedBy}}",
                DefaultActionUrlTemplate = "/orders/{{OrderId}}",
                TargetAudience = "admin,shop",
                IsActive = true,
                SortOrder = 1,
                CreatedTime = now
            },
            new()
            {
                SystemName = "ORDER_ASSIGNED",
                DisplayName = "Đã phân công tài xế",
                Description = "Thông báo khi đơn hàng được phân công cho tài xế",
                GroupName = "order",
                GroupDisplayName = "Đơn hàng",
                Icon = "bi-truck",
                Color = "#6f42c1",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Đơn {{OrderCode}} đã được phân công",
                DefaultContentTemplate = "Đơn hàng {{OrderCode}} đã được phân công cho tài xế {{DriverName}}",
                DefaultActionUrlTemplate = "/orders/{{OrderId}}",
                TargetAudience = "admin,shop,driver",
                IsActive = true,
                SortOrder = 2,
                CreatedTime = now
            },
            new()
            {
                SystemName = "ORDER_PICKED_UP",
                DisplayName = "Đã lấy hàng",
                Description = "Thông báo khi tài xế đã lấy hàng",
                GroupName = "order",
                GroupDisplayName = "Đơn hàng",
                Icon = "bi-box-arrow-up",
                Color = "#fd7e14",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Đơn {{OrderCode}} đã lấy hàng",
                DefaultContentTemplate = "Tài xế {{DriverName}} đã lấy đơn hàng {{OrderCode}}",
                DefaultActionUrlTemplate = "/orders/{{OrderId}}",
                TargetAudience = "admin,shop",
                IsActive = true,
                SortOrder = 3,
                CreatedTime = now
            },
            new()
            {
                SystemName = "ORDER_DELIVERING",
                DisplayName = "Đang giao hàng",
                Description = "Thông báo khi đơn hàng đang được giao",
                GroupName = "order",
                GroupDisplayName = "Đơn hàng",
                Icon = "bi-bicycle",
                Color = "#0dcaf0",
                DefaultPriority = 0,
                DefaultTitleTemplate = "Đơn {{OrderCode}} đang giao",
                DefaultContentTemplate = "Đơn hàng {{OrderCode}} đang được giao đến {{ReceiverName}}",
                DefaultActionUrlTemplate = "/orders/{{OrderId}}",
                TargetAudience = "shop",
                IsActive = true,
                SortOrder = 4,
                CreatedTime = now
            },
            new()
            {
                SystemName = "ORDER_DELIVERED",
                DisplayName = "Giao thành công",
                Description = "Thông báo khi đơn hàng giao thành công",
                GroupName = "order",
                GroupDisplayName = "Đơn hàng",
                Icon = "bi-check-circle",
                Color = "#198754",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Đơn {{OrderCode}} giao thành công",
                DefaultContentTemplate = "Đơn hàng {{OrderCode}} đã được giao thành công cho {{ReceiverName}}",
                DefaultActionUrlTemplate = "/orders/{{OrderId}}",
                TargetAudience = "admin,shop",
                IsActive = true,
                SortOrder = 5,
                CreatedTime = now
            },
            new()
            {
                SystemName = "ORDER_RETURNED",
                DisplayName = "Hoàn hàng",
                Description = "Thông báo khi đơn hàng bị hoàn",
                GroupName = "order",
                GroupDisplayName = "Đơn hàng",
                Icon = "bi-arrow-return-left",
                Color = "#dc3545",
                DefaultPriority = 2,
                DefaultTitleTemplate = "Đơn {{OrderCode}} hoàn hàng",
                DefaultContentTemplate = "Đơn hàng {{OrderCode}} đã bị hoàn. Lý do: {{Reason}}",
                DefaultActionUrlTemplate = "/orders/{{OrderId}}",
                TargetAudience = "admin,shop",
                IsActive = true,
                SortOrder = 6,
                CreatedTime = now
            },
            new()
            {
                SystemName = "ORDER_CANCELLED",
                DisplayName = "Hủy đơn",
                Description = "Thông báo khi đơn hàng bị hủy",
                GroupName = "order",
                GroupDisplayName = "Đơn hàng",
                Icon = "bi-x-circle",
                Color = "#dc3545",
                DefaultPriority = 2,
                DefaultTitleTemplate = "Đơn {{OrderCode}} đã bị hủy",
                DefaultContentTemplate = "Đơn hàng {{OrderCode}} đã bị hủy. Lý do: {{Reason}}",
                DefaultActionUrlTemplate = "/orders/{{OrderId}}",
                TargetAudience = "admin,shop,driver",
                IsActive = true,
                SortOrder = 7,
                CreatedTime = now
            },

            // ========== FINANCE NOTIFICATIONS ==========
            new()
            {
                SystemName = "COD_RECONCILED",
                DisplayName = "Đối soát COD",
                Description = "Thông báo khi hoàn tất đối soát COD",
                GroupName = "finance",
                GroupDisplayName = "Tài chính",
                Icon = "bi-cash-stack",
                Color = "#198754",
                DefaultPriority = 2,
                DefaultTitleTemplate = "Đối soát COD hoàn tất",
                DefaultContentTemplate = "Đợt đối soát {{ReconciliationCode}} đã hoàn tất. Tổng tiền: {{TotalAmount}}",
                DefaultActionUrlTemplate = "/reconciliation/{{ReconciliationId}}",
                TargetAudience = "admin,shop",
                IsActive = true,
                SortOrder = 10,
                CreatedTime = now
            },
            new()
            {
                SystemName = "PAYMENT_RECEIVED",
                DisplayName = "Nhận thanh toán",
                Description = "Thông báo khi nhận được thanh toán",
                GroupName = "finance",
                GroupDisplayName = "Tài chính",
                Icon = "bi-wallet2",
                Color = "#198754",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Nhận thanh toán thành công",
                DefaultContentTemplate = "Đã nhận thanh toán {{Amount}} từ {{PayerName}}",
                DefaultActionUrlTemplate = "/finances/payments/{{PaymentId}}",
                TargetAudience = "admin",
                IsActive = true,
                SortOrder = 11,
                CreatedTime = now
            },
            new()
            {
                SystemName = "PAYMENT_TRANSFER",
                DisplayName = "Chuyển khoản",
                Description = "Thông báo khi có chuyển khoản mới",
                GroupName = "finance",
                GroupDisplayName = "Tài chính",
                Icon = "bi-bank",
                Color = "#0d6efd",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Chuyển khoản {{Amount}}",
                DefaultContentTemplate = "Chuyển khoản {{Amount}} từ {{FromAccount}} đến {{ToAccount}}",
                DefaultActionUrlTemplate = "/finances/transfers/{{TransferId}}",
                TargetAudience = "admin",
                IsActive = true,
                SortOrder = 12,
                CreatedTime = now
            },

            // HR NOTIFICATIONS
            new()
            {
                SystemName = "DRIVER_PENALTY",
                DisplayName = "Vi phạm tài xế",
                Description = "Thông báo khi tài xế bị phạt",
                GroupName = "hr",
                GroupDisplayName = "Nhân sự",
                Icon = "bi-exclamation-triangle",
                Color = "#dc3545",
                DefaultPriority = 2,
                DefaultTitleTemplate = "Vi phạm: {{ViolationType}}",
                DefaultContentTemplate = "Tài xế {{DriverName}} bị phạt {{Amount}} do {{Reason}}",
                DefaultActionUrlTemplate = "/rewards/penalties/{{PenaltyId}}",
                TargetAudience = "admin,driver",
                IsActive = true,
                SortOrder = 20,
                CreatedTime = now
            },
            new()
            {
                SystemName = "DRIVER_REWARD",
                DisplayName = "Thưởng tài xế",
                Description = "Thông báo khi tài xế được thưởng",
                GroupName = "hr",
                GroupDisplayName = "Nhân sự",
                Icon = "bi-trophy",
                Color = "#ffc107",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Thưởng: {{RewardType}}",
                DefaultContentTemplate = "Tài xế {{DriverName}} được thưởng {{Amount}} do {{Reason}}",
                DefaultActionUrlTemplate = "/rewards/{{RewardId}}",
                TargetAudience = "admin,driver",
                IsActive = true,
                SortOrder = 21,
                CreatedTime = now
            },
            new()
            {
                SystemName = "ATTENDANCE_REMINDER",
                DisplayName = "Nhắc chấm công",
                Description = "Nhắc nhở tài xế chấm công",
                GroupName = "hr",
                GroupDisplayName = "Nhân sự",
                Icon = "bi-clock",
                Color = "#fd7e14",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Nhắc chấm công",
                DefaultContentTemplate = "Bạn chưa chấm công hôm nay. Vui lòng chấm công trước {{Deadline}}",
                DefaultActionUrlTemplate = "/attendance",
                TargetAudience = "driver",
                IsActive = true,
                SortOrder = 22,
                CreatedTime = now
            },

            // PROMOTION NOTIFICATIONS
            new()
            {
                SystemName = "PROMOTION_NEW",
                DisplayName = "Khuyến mãi mới",
                Description = "Thông báo chương trình khuyến mãi mới",
                GroupName = "promotion",
                GroupDisplayName = "Khuyến mãi",
                Icon = "bi-gift",
                Color = "#e83e8c",
                DefaultPriority = 0,
                DefaultTitleTemplate = "Khuyến mãi mới: {{PromotionName}}",
                DefaultContentTemplate = "Chương trình {{PromotionName}} từ {{StartDate}} đến {{EndDate}}. {{Description}}",
                DefaultActionUrlTemplate = "/promotions/{{PromotionId}}",
                TargetAudience = "shop",
                IsActive = true,
                SortOrder = 30,
                CreatedTime = now
            },
            new()
            {
                SystemName = "PROMOTION_EXPIRING",
                DisplayName = "Khuyến mãi sắp hết hạn",
                Description = "Thông báo chương trình khuyến mãi sắp hết hạn",
                GroupName = "promotion",
                GroupDisplayName = "Khuyến mãi",
                Icon = "bi-hourglass-split",
                Color = "#fd7e14",
                DefaultPriority = 1,
                DefaultTitleTemplate = "KM sắp hết hạn: {{PromotionName}}",
                DefaultContentTemplate = "Chương trình {{PromotionName}} sẽ hết hạn vào {{EndDate}}. Nhanh tay sử dụng!",
                DefaultActionUrlTemplate = "/promotions/{{PromotionId}}",
                TargetAudience = "shop",
                IsActive = true,
                SortOrder = 31,
                CreatedTime = now
            },

            // SYSTEM NOTIFICATIONS
            new()
            {
                SystemName = "SYSTEM_MAINTENANCE",
                DisplayName = "Bảo trì hệ thống",
                Description = "Thông báo lịch bảo trì hệ thống",
                GroupName = "system",
                GroupDisplayName = "Hệ thống",
                Icon = "bi-gear",
                Color = "#6c757d",
                DefaultPriority = 3,
                DefaultTitleTemplate = "Bảo trì hệ thống",
                DefaultContentTemplate = "Hệ thống sẽ bảo trì từ {{StartTime}} đến {{EndTime}}. {{Description}}",
                TargetAudience = "all",
                IsActive = true,
                SortOrder = 40,
                CreatedTime = now
            },
            new()
            {
                SystemName = "SYSTEM_ANNOUNCEMENT",
                DisplayName = "Thông báo chung",
                Description = "Thông báo chung từ hệ thống",
                GroupName = "system",
                GroupDisplayName = "Hệ thống",
                Icon = "bi-megaphone",
                Color = "#0d6efd",
                DefaultPriority = 1,
                DefaultTitleTemplate = "{{Title}}",
                DefaultContentTemplate = "{{Content}}",
                TargetAudience = "all",
                IsActive = true,
                SortOrder = 41,
                CreatedTime = now
            },

            // CRM / LEAD NOTIFICATION
            new()
            {
                SystemName = "LEAD_REGISTERED",
                DisplayName = "Lead mới đăng ký",
                Description = "Thông báo khi có khách hàng để lại thông tin trên website",
                GroupName = "crm",
                GroupDisplayName = "CRM",
                Icon = "bi-person-plus",
                Color = "#0d6efd",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Lead mới: {{FullName}}",
                DefaultContentTemplate = "{{FullName}} ({{PhoneNumber}}) vừa để lại thông tin. Nội dung: {{Message}}",
                DefaultActionUrlTemplate = "/crm/leads/{{LeadId}}",
                TargetAudience = "sale",
                IsActive = true,
                SortOrder = 50,
                CreatedTime = now
            },

            new()
            {
                SystemName = "DRIVER_DEPOSIT_CREATED",
                DisplayName = "Tài xế nộp tiền",
                Description = "Thông báo khi tài xế tạo phiếu chuyển/nộp tiền",
                GroupName = "finance",
                GroupDisplayName = "Tài chính",
                Icon = "bi-cash-coin",
                Color = "#198754",
                DefaultPriority = 1,
                DefaultTitleTemplate = "Tài xế nộp tiền: {{SlipCode}}",
                DefaultContentTemplate = "Tài xế {{DriverName}} đã nộp {{Amount}} ({{OrderCount}} đơn) - phiếu {{SlipCode}}",
                DefaultActionUrlTemplate = "/finances/driver-transfer/{{SlipId}}",
                TargetAudience = "admin",
                IsActive = true,
                SortOrder = 13,
                CreatedTime = now
            }
        };
    }
}

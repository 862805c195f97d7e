/*
 * Turns a snapshot of ads connections, accounts, campaigns and the latest metric date into a flat
 * list of issue candidates, and shapes the candidates of one issue type into a display group.
 * Classify checks four things in fixed order: broken connections, stale accounts, campaigns with
 * sync errors or drift, and how fresh the metrics are. Each candidate carries a fingerprint hashed
 * from the content that defines the issue, so the same problem recurring with the same content
 * gets the same fingerprint. BuildGroup takes the visible candidates of one type plus a dismissed
 * count and derives the title, hint, severity and action from the type alone. SortKey orders the
 * resulting groups.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

public static class AdsIssueClassifier
{
    /// <summary>
    /// An account counts as stale when its last sync is strictly earlier than now minus this many
    /// days (see IsStale).
    /// </summary>
    public const int AccountStaleDays = 7;
    /// <summary>
    /// Metrics count as stopped when the latest metric date is strictly earlier than today minus
    /// this many days.
    /// </summary>
    public const int MetricsStaleDays = 3;
    /// <summary>
    /// The metrics candidate belongs to no single entity, so it always uses this fixed id.
    /// </summary>
    public const string MetricsEntityId = "metrics";

    /// <summary>
    /// These caps only shorten Items and EntityIds; the group's Count still reports the full number
    /// of visible candidates.
    /// </summary>
    public const int MaxItemsPerGroup = 200;
    public const int MaxEntityIdsPerGroup = 500;

    /// <summary>
    /// Candidates come out in section order: connections, accounts, campaigns, metrics. Within each
    /// section they are sorted ordinally by name, so the same input always gives the same list.
    /// </summary>
    public static List<AdsIssueCandidate> Classify(AdsIssueSource source)
    {
        var candidates = new List<AdsIssueCandidate>();
        var now = source.Now;
        // The metrics day arithmetic below uses this calendar date, taken from now's DateTime in
        // now's own offset.
        var today = DateOnly.FromDateTime(now.DateTime);

        // This is a lookup for campaign account names over all accounts, not just the scoped ones.
        // ToDictionary throws if two accounts share an Id.
        var accounts = source.Accounts.ToDictionary(a => a.Id);

        // The platform and account filters narrow accounts only. Campaigns are not scoped here and
        // are used as supplied.
        IEnumerable<AdsAccount> scopedAccounts = source.Accounts;
        if (source.Platform.HasValue) scopedAccounts = scopedAccounts.Where(a => a.Platform == source.Platform.Value);
        if (source.AdsAccountId.HasValue) scopedAccounts = scopedAccounts.Where(a => a.Id == source.AdsAccountId.Value);
        var scopedAccountList = scopedAccounts.ToList();

        IEnumerable<AdsConnection> scopedConnections = source.Connections;
        if (source.Platform.HasValue) scopedConnections = scopedConnections.Where(c => c.Platform == source.Platform.Value);
        // When an account is chosen, only connections that own a scoped account remain. The
        // platform filter still applies on top.
        if (source.AdsAccountId.HasValue)
        {
            var connectionIds = scopedAccountList.Select(a => a.AdsConnectionId).ToHashSet();
            scopedConnections = scopedConnections.Where(c => connectionIds.Contains(c.Id));
        }

        // Only connections in AuthError or Exhausted status produce a ConnectionError.
        foreach (var connection in scopedConnections.Where(IsBroken).OrderBy(c => c.Name, StringComparer.Ordinal))
        {
            var message = connection.LastErrorMessage?.Trim();
            candidates.Add(new AdsIssueCandidate
            {
                Type = AdsIssueType.ConnectionError,
                EntityType = AdsIssueEntityType.Connection,
                EntityId = connection.Id.ToString(),
                Name = connection.Name,
                Detail = string.IsNullOrWhiteSpace(message) ? ConnectionStatusLabel(connection.Status) : message,
                Since = connection.UpdatedTime ?? connection.CreatedTime,
                Fingerprint = Fingerprint($"{(int)connection.Status}|{NormalizeMessage(message)}"),
                Platform = connection.Platform,
            });
        }

        // Managers and inactive accounts are skipped. An account that has never synced always
        // counts as stale.
        foreach (var account in scopedAccountList
                     .Where(a => a.IsActive && !a.IsManager && IsStale(a.LastSyncedAt, now))
                     .OrderBy(a => a.Name, StringComparer.Ordinal))
        {
            // The day count is floored, so a sync 8.7 days ago shows 8. A never-synced account
            // gets 0, but its Detail uses the never-synced text instead.
            var days = account.LastSyncedAt.HasValue
                ? (int)Math.Floor((now - account.LastSyncedAt.Value).TotalDays)
                : 0;
            candidates.Add(new AdsIssueCandidate
            {
                Type = AdsIssueType.StaleAccount,
                EntityType = AdsIssueEntityType.Account,
                EntityId = account.Id.ToString(),
                Name = account.Name,
                Detail = account.LastSyncedAt.HasValue
                    ? $"Đồng bộ lần cuối {account.LastSyncedAt.Value:dd/MM/yyyy HH:mm} — {days} ngày trước"
                    : "Chưa đồng bộ lần nào",
                Since = account.LastSyncedAt,
                Fingerprint = Fingerprint(account.LastSyncedAt?.ToUniversalTime().ToString("O") ?? "never"),
                Platform = account.Platform,
                AdsAccountId = account.Id,
                AdsAccountName = account.Name,
                ParentId = account.AdsConnectionId,
            });
        }

        foreach (var campaign in source.Campaigns.OrderBy(c => c.Name, StringComparer.Ordinal))
        {
            // A campaign whose account is not in the lookup still produces candidates;
            // AdsAccountName is just null.
            accounts.TryGetValue(campaign.AdsAccountId, out var account);
            var accountName = account?.Name;
            var lastError = campaign.LastErrorMessage?.Trim();

            // A SyncError campaign yields exactly one CampaignSyncError. An OutOfSync campaign can
            // yield both a ScheduleOutOfSync and a FieldOutOfSync candidate with the same
            // EntityId. Any other status yields nothing.
            if (campaign.SyncStatus == AdsSyncStatus.SyncError)
            {
                candidates.Add(new AdsIssueCandidate
                {
                    Type = AdsIssueType.CampaignSyncError,
                    EntityType = AdsIssueEntityType.Campaign,
                    EntityId = CampaignEntityId(campaign.Id),
                    Name = campaign.Name,
                    Detail = string.IsNullOrWhiteSpace(lastError)
                        ? "Không có thông báo lỗi — mở chiến dịch để xem log đồng bộ"
                        : lastError,
                    Since = campaign.UpdatedTime ?? campaign.LastSyncedAt,
                    Fingerprint = Fingerprint(NormalizeMessage(lastError)),
                    Platform = campaign.Platform,
                    AdsAccountId = campaign.AdsAccountId,
                    AdsAccountName = accountName,
                });
            }
            else if (campaign.SyncStatus == AdsSyncStatus.OutOfSync)
            {
                // The drift JSON is split into schedule windows and field differences; see
                // ParseDrift for how unreadable JSON is reported.
                var drift = ParseDrift(campaign.OutOfSyncDetailJson);

                if (drift.Windows.Count > 0)
                {
                    // Windows with kinds [MissingInLada, MissingInLada, BidModifierDiffers] give
                    // {MissingInLada: 2, BidModifierDiffers: 1}. That map feeds both the Detail
                    // text and the group title.
                    var kindCounts = drift.Windows.GroupBy(w => w.Kind, StringComparer.Ordinal)
                                          .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
                    candidates.Add(new AdsIssueCandidate
                    {
                        Type = AdsIssueType.ScheduleOutOfSync,
                        EntityType = AdsIssueEntityType.Campaign,
                        EntityId = CampaignEntityId(campaign.Id),
                        Name = campaign.Name,
                        Detail = DescribeWindows(drift.Windows, kindCounts),
                        Since = campaign.UpdatedTime ?? campaign.LastSyncedAt,
                        Fingerprint = Fingerprint(string.Join("\n", drift.Windows
                            .Select(w => $"{w.Kind}|{w.Window}|{w.LocalBid}|{w.RemoteBid}")
                            .OrderBy(x => x, StringComparer.Ordinal))),
                        Platform = campaign.Platform,
                        AdsAccountId = campaign.AdsAccountId,
                        AdsAccountName = accountName,
                        KindCounts = kindCounts,
                    });
                }

                // A field candidate is added when fields exist, or when no windows were found at
                // all. That covers empty JSON, unreadable JSON, and items with neither Window nor
                // Field. So every OutOfSync campaign yields at least one candidate.
                if (drift.Fields.Count > 0 || drift.Windows.Count == 0)
                {
                    string message;
                    string fingerprint;
                    if (drift.Fields.Count > 0)
                    {
                        // The message lists each differing field name once. The fingerprint below,
                        // however, also covers local and remote values, so a change in either
                        // value changes it.
                        message = "Lệch: " + string.Join(", ", drift.Fields.Select(f => f.Field).Distinct(StringComparer.Ordinal));
                        fingerprint = string.Join("\n", drift.Fields
                            .Select(f => $"{f.Field}|{f.LocalValue}|{f.RemoteValue}")
                            .OrderBy(x => x, StringComparer.Ordinal));
                    }
                    else
                    {
                        // The stored error message takes priority. Otherwise the text tells
                        // readable-but-empty drift apart from drift that could not be parsed.
                        message = !string.IsNullOrWhiteSpace(lastError) ? lastError!
                                  : drift.Readable ? "Không có chi tiết lệch — mở chiến dịch và dò lệch lại"
                                  : "Chi tiết lệch không đọc được — mở chiến dịch và dò lệch lại";
                        // With no field detail, the fingerprint hashes the raw drift JSON plus the
                        // normalized error. Any change to the stored JSON therefore yields a new
                        // fingerprint.
                        fingerprint = (campaign.OutOfSyncDetailJson?.Trim() ?? string.Empty) + "|" + NormalizeMessage(lastError);
                    }

                    candidates.Add(new AdsIssueCandidate
                    {
                        Type = AdsIssueType.FieldOutOfSync,
                        EntityType = AdsIssueEntityType.Campaign,
                        EntityId = CampaignEntityId(campaign.Id),
                        Name = campaign.Name,
                        Detail = message,
                        Since = campaign.UpdatedTime ?? campaign.LastSyncedAt,
                        Fingerprint = Fingerprint(fingerprint),
                        Platform = campaign.Platform,
                        AdsAccountId = campaign.AdsAccountId,
                        AdsAccountName = accountName,
                    });
                }
            }
        }

        if (source.LatestMetricDate is { } latest)
        {
            // With today on the 10th, a latest date of the 6th is earlier than the 7th, so it is
            // stale with days = 4. A latest date of the 7th is not stale.
            if (latest < today.AddDays(-MetricsStaleDays))
            {
                var days = today.DayNumber - latest.DayNumber;
                candidates.Add(new AdsIssueCandidate
                {
                    Type = AdsIssueType.MetricsStopped,
                    EntityType = AdsIssueEntityType.Metrics,
                    EntityId = MetricsEntityId,
                    Name = "Số liệu quảng cáo",
                    Detail = $"Số liệu đã dừng {days} ngày — mới nhất đến {latest:dd/MM/yyyy}",
                    Since = new DateTimeOffset(latest.ToDateTime(TimeOnly.MinValue), now.Offset),
                    Fingerprint = Fingerprint(latest.ToString("O")),
                    Platform = source.Platform,
                    AdsAccountId = source.AdsAccountId,
                });
            }
        }
        else if (source.HasPublishedCampaign && scopedAccountList.Any(a => a.IsActive && !a.IsManager))
        {
            // Chưa có dòng số liệu nào nên không có ngày để so sánh — chỉ báo khi đã có
            // chiến dịch được đẩy lên và có tài khoản đang bật.
            candidates.Add(new AdsIssueCandidate
            {
                Type = AdsIssueType.MetricsStopped,
                EntityType = AdsIssueEntityType.Metrics,
                EntityId = MetricsEntityId,
                Name = "Số liệu quảng cáo",
                Detail = "Chưa có số liệu ngày nào — đồng bộ số liệu lần đầu",
                Fingerprint = Fingerprint("none"),
                Platform = source.Platform,
                AdsAccountId = source.AdsAccountId,
            });
        }

        // An empty list means nothing in scope needs attention.
        return candidates;
    }

    /// <summary>
    /// Dựng một group DTO từ các mục tổng hợp (đã được lọc bỏ qua). Số lượng lấy từ `visible.Count`;
    /// `EntityIds` và `Items` được phép truncate.
    /// </summary>
    public static AdsIssueGroupItem BuildGroup(AdsIssueType type, IReadOnlyList<AdsIssueCandidate> visible, int dismissedCount)
    {
        // For 250 visible candidates: Count is 250, all 250 EntityIds are kept, Items holds the
        // first 200, and ItemsTruncated is true. Title and Hint depend only on the type and the
        // visible list.
        var action = ActionOf(type);
        return new AdsIssueGroupItem
        {
            Type = type,
            TypeStr = EnumHelper.GetDescription(type),
            Severity = SeverityOf(type),
            EntityType = EntityTypeOf(type),
            Action = action,
            ActionStr = EnumHelper.GetDescription(action),
            Title = BuildTitle(type, visible),
            Hint = HintOf(type),
            Count = visible.Count,
            DismissedCount = dismissedCount,
            EntityIds = visible.Take(MaxEntityIdsPerGroup).Select(x => x.EntityId).ToList(),
            EntityIdsTruncated = visible.Count > MaxEntityIdsPerGroup,
            Items = visible.Take(MaxItemsPerGroup).Select(ToEntry).ToList(),
            ItemsTruncated = visible.Count > MaxItemsPerGroup,
        };
    }

    /// <summary>
    /// Nhóm lỗi lên trước nhóm cảnh báo; trong cùng mức thì theo thứ tự <c>AdsIssueType</c>.
    /// </summary>
    public static int SortKey(AdsIssueGroupItem group)
        => (group.Severity == AdsIssueSeverity.Error ? 0 : 100) + (int)group.Type;

    /// <summary>
    /// Sha256 cắt 32 hex của nội dung.
    /// </summary>
    public static string Fingerprint(string content)
    {
        // A null content hashes the same as an empty string. Only the first 16 bytes of the digest
        // are kept, giving 32 lowercase hex characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(content ?? string.Empty));
        return Convert.ToHexString(bytes, 0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Id chiến dịch dạng chữ thường hyphenated.
    /// </summary>
    public static string CampaignEntityId(Guid id) => id.ToString("D");

    /// <summary>
    /// Chính tắc hoá id theo đúng dạng phía ghi. Chỉ <c>Guid</c> mới được đổi dạng — mọi id khác
    /// chỉ được cắt khoảng trắng.
    /// </summary>
    public static string NormalizeEntityId(string? raw)
    {
        // Any Guid.TryParse-accepted form, such as a braced or uppercase GUID, is rewritten to the
        // same "D" form Classify writes, so stored ids compare equal. Other ids are only trimmed.
        var value = raw?.Trim() ?? string.Empty;
        return Guid.TryParse(value, out var guid) ? CampaignEntityId(guid) : value;
    }

    /// <summary>
    /// Types not listed here, namely CampaignSyncError, ScheduleOutOfSync and FieldOutOfSync, map
    /// to Campaign.
    /// </summary>
    public static AdsIssueEntityType EntityTypeOf(AdsIssueType type) => type switch
    {
        AdsIssueType.ConnectionError => AdsIssueEntityType.Connection,
        AdsIssueType.StaleAccount => AdsIssueEntityType.Account,
        AdsIssueType.MetricsStopped => AdsIssueEntityType.Metrics,
        _ => AdsIssueEntityType.Campaign,
    };

    /// <summary>
    /// Only connection errors and campaign sync errors are Errors; every other type is a Warning.
    /// </summary>
    public static AdsIssueSeverity SeverityOf(AdsIssueType type) => type switch
    {
        AdsIssueType.ConnectionError or AdsIssueType.CampaignSyncError => AdsIssueSeverity.Error,
        _ => AdsIssueSeverity.Warning,
    };

    /// <summary>
    /// CampaignSyncError reaches RetryCampaign through the default arm.
    /// </summary>
    public static AdsIssueAction ActionOf(AdsIssueType type) => type switch
    {
        AdsIssueType.ConnectionError => AdsIssueAction.OpenConnections,
        AdsIssueType.StaleAccount => AdsIssueAction.SyncAccount,
        AdsIssueType.ScheduleOutOfSync or AdsIssueType.FieldOutOfSync => AdsIssueAction.OpenCampaign,
        AdsIssueType.MetricsStopped => AdsIssueAction.SyncMetrics,
        _ => AdsIssueAction.RetryCampaign,
    };

    // Thay số và chuỗi hex bằng "#" để các thông báo chỉ khác nhau ở id/số cho cùng một fingerprint.
    private static string NormalizeMessage(string? message)
    {
        // Lowercasing first lets uppercase hex match the pattern. For example, "Error 404 at
        // ABCDEF12" becomes "error # at #". Word runs of six or more a–f letters are replaced as
        // well.
        var text = (message ?? string.Empty).Trim().ToLowerInvariant();
        return Regex.Replace(text, @"[0-9a-f]{6,}|\d+", "#");
    }

    private static bool IsBroken(AdsConnection connection)
        => connection.Status is AdsConnectionStatus.AuthError or AdsConnectionStatus.Exhausted;

    /// <summary>
    /// The comparison is strict, so a sync exactly seven days before now is not yet stale.
    /// </summary>
    private static bool IsStale(DateTimeOffset? lastSyncedAt, DateTimeOffset now)
        => !lastSyncedAt.HasValue || lastSyncedAt.Value < now.AddDays(-AccountStaleDays);

    /// <summary>
    /// Only AuthError gets the extra re-grant-permission suffix; other statuses show their
    /// description alone.
    /// </summary>
    private static string ConnectionStatusLabel(AdsConnectionStatus status)
        => status == AdsConnectionStatus.AuthError
            ? EnumHelper.GetDescription(status) + " — cần cấp lại quyền"
            : EnumHelper.GetDescription(status);

    /// <summary>
    /// Each hint describes what the group's action does and whether it changes anything on the
    /// platform. Types not listed get an empty hint.
    /// </summary>
    private static string HintOf(AdsIssueType type) => type switch
    {
        AdsIssueType.ConnectionError => "Vào trang Kết nối để cấp lại quyền hoặc kiểm tra credentials; tới khi đó số liệu và thao tác đẩy lên của các tài khoản thuộc kết nối này không chạy.",
        AdsIssueType.StaleAccount => "Đồng bộ tài khoản kéo lại danh sách tài khoản từ kết nối — chỉ đọc, không đổi gì trên nền tảng.",
        AdsIssueType.CampaignSyncError => "Mở chiến dịch để xem lỗi ở log đồng bộ rồi đẩy lại.",
        AdsIssueType.ScheduleOutOfSync => "Kéo lịch về chỉ đọc khung giờ từ nền tảng ghi vào LADA — không đổi gì trên tài khoản quảng cáo, không tốn tiền.",
        AdsIssueType.FieldOutOfSync => "Mở chiến dịch để xem hai cột LADA / nền tảng rồi quyết giữ bên nào.",
        AdsIssueType.MetricsStopped => "Đồng bộ số liệu kéo 30 ngày gần nhất cho mọi tài khoản đang bật — tốn quota đọc, không đổi gì trên nền tảng.",
        _ => string.Empty,
    };

    /// <summary>
    /// An empty list falls back to the type's description. MetricsStopped reuses the first
    /// candidate's Detail as the title, since Classify emits only one metrics candidate.
    /// </summary>
    private static string BuildTitle(AdsIssueType type, IReadOnlyList<AdsIssueCandidate> visible)
    {
        var n = visible.Count;
        if (n == 0) return EnumHelper.GetDescription(type);

        var platform = PlatformLabel(visible);
        return type switch
        {
            AdsIssueType.ConnectionError => $"{n} kết nối đang lỗi",
            AdsIssueType.StaleAccount => $"{n} tài khoản quá {AccountStaleDays} ngày chưa đồng bộ",
            AdsIssueType.CampaignSyncError => $"{n} chiến dịch đẩy lên {platform} thất bại",
            AdsIssueType.FieldOutOfSync => $"{n} chiến dịch có thông tin lệch với {platform}",
            AdsIssueType.ScheduleOutOfSync => visible.All(x => x.KindCounts.Keys.All(k => k == "MissingInLada"))
                ? $"{n} chiến dịch có khung giờ chạy trên {platform} mà LADA chưa nhập"
                : $"{n} chiến dịch có khung giờ chạy lệch với {platform}",
            AdsIssueType.MetricsStopped => visible[0].Detail,
            _ => EnumHelper.GetDescription(type),
        };
    }

    private static string PlatformLabel(IReadOnlyList<AdsIssueCandidate> visible)
    {
        // One shared non-null platform gives its description. Mixed platforms, or a null platform,
        // give the generic platform word.
        var platforms = visible.Select(x => x.Platform).Distinct().ToList();
        if (platforms.Count != 1 || !platforms[0].HasValue) return "nền tảng";
        return EnumHelper.GetDescription(platforms[0]!.Value);
    }

    /// <summary>
    /// The three known kinds are listed first in a fixed order. Kinds outside
    /// AdsScheduleDriftKind.All follow, labeled with the first matching window's KindStr in
    /// lowercase, or the raw kind when that is blank. {MissingInLada: 2, BidModifierDiffers: 1}
    /// gives the two known parts joined by " · ".
    /// </summary>
    private static string DescribeWindows(IReadOnlyList<AdsScheduleDriftItem> windows, IReadOnlyDictionary<string, int> kindCounts)
    {
        var parts = new List<string>();
        if (kindCounts.TryGetValue("MissingInLada", out var missingInLada))
            parts.Add($"{missingInLada} khung LADA chưa nhập");
        if (kindCounts.TryGetValue("MissingOnPlatform", out var missingOnPlatform))
            parts.Add($"{missingOnPlatform} khung nền tảng không còn");
        if (kindCounts.TryGetValue("BidModifierDiffers", out var bidDiffers))
            parts.Add($"{bidDiffers} khung khác giá thầu");
        foreach (var other in kindCounts.Where(k => !AdsScheduleDriftKind.All.Contains(k.Key)))
        {
            var label = windows.FirstOrDefault(w => w.Kind == other.Key)?.KindStr;
            parts.Add($"{other.Value} khung {(string.IsNullOrWhiteSpace(label) ? other.Key : label.ToLowerInvariant())}");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Only display fields are copied. Type, Fingerprint and KindCounts stay on the candidate.
    /// </summary>
    private static AdsIssueEntryItem ToEntry(AdsIssueCandidate candidate) => new()
    {
        EntityType = candidate.EntityType,
        EntityId = candidate.EntityId,
        Name = candidate.Name,
        Detail = candidate.Detail,
        Since = candidate.Since,
        Platform = candidate.Platform,
        AdsAccountId = candidate.AdsAccountId,
        AdsAccountName = candidate.AdsAccountName,
        ParentId = candidate.ParentId,
    };

    /// <summary>
    /// Readable is false when the JSON is not an array or throws while parsing. Windows and Fields
    /// may still hold whatever was collected before the failure.
    /// </summary>
    private sealed record DriftDetail(List<AdsScheduleDriftItem> Windows, List<AdsOutOfSyncField> Fields, bool Readable);

    private static DriftDetail ParseDrift(string? json)
    {
        var windows = new List<AdsScheduleDriftItem>();
        var fields = new List<AdsOutOfSyncField>();
        // Blank JSON counts as readable with no drift, which leads Classify to the "no drift
        // detail" message.
        if (string.IsNullOrWhiteSpace(json)) return new DriftDetail(windows, fields, true);

        try
        {
            // A valid JSON value that is not an array, such as an object or a string, is reported
            // as unreadable. Non-object elements inside an array are skipped.
            if (JToken.Parse(json) is not JArray items) return new DriftDetail(windows, fields, false);
            foreach (var item in items.OfType<JObject>())
            {
                // Mục có `Window` là khung giờ, ngược lại mục có `Field` là ô lệch; mục không có cả hai bị bỏ qua.
                if (!string.IsNullOrWhiteSpace(item.Value<string>("Window")))
                {
                    // ToObject can throw a JsonException on values that do not convert. The catch
                    // below turns that into an unreadable result and keeps the items already
                    // added.
                    var window = item.ToObject<AdsScheduleDriftItem>();
                    if (window is not null) windows.Add(window);
                }
                else if (!string.IsNullOrWhiteSpace(item.Value<string>("Field")))
                {
                    var field = item.ToObject<AdsOutOfSyncField>();
                    if (field is not null) fields.Add(field);
                }
            }
            return new DriftDetail(windows, fields, true);
        }
        catch (JsonException)
        {
            // Both parse errors and conversion errors end here, so Classify never sees these
            // exceptions.
            return new DriftDetail(windows, fields, false);
        }
    }
}

using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

// Members the other pieces of AgencyProfileService call but none of them holds.
public partial class AgencyProfileService
{
    /// <summary>One validation finding: the result code, the field it is about and the user message.</summary>
    private sealed record Issue(string Code, string Field, string Message);

    /// <summary>
    /// What a change request proposes, by field group; stored as the request's PayloadJson.
    /// </summary>
    private sealed class ChangePayload
    {
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string? GooglePlaceId { get; set; }
        public string? Intro { get; set; }
        public string? FaqJson { get; set; }
        public string? ServiceAreaNote { get; set; }
        public List<AgencyRouteModel> Routes { get; set; } = [];
        public AgencyStaffProposalModel? Staff { get; set; }
    }

    /// <summary>
    /// One run of a proposal through the profile writes. A dry run writes nothing and reports
    /// whether anything would change and the normalized values; a real run carries the version
    /// note and a callback that runs inside the same commit.
    /// </summary>
    private sealed class ProposalRun
    {
        public bool DryRun { get; init; }
        public bool Changed { get; set; }
        public AgencyProfileUpdateModel? NormalizedUpdate { get; set; }
        public string? ChangeNote { get; init; }
        public Func<AgencyProfile, Task>? OnCommit { get; init; }
    }

    /// <summary>
    /// A stored version snapshot: the raw JSON, so a section missing from an old snapshot can be
    /// told apart from an empty one, and the typed snapshot read from it.
    /// </summary>
    private sealed record ParsedSnapshot(JObject Root, AgencyProfileSnapshot Snapshot)
    {
        public bool Has(string section) =>
            Root.TryGetValue(section, StringComparison.OrdinalIgnoreCase, out var token) && token.Type != JTokenType.Null;
    }

    /// <summary>Slug history rows to insert and update, written inside the profile's commit.</summary>
    private sealed class SlugHistoryWrites(IRepository<AgencySlugHistory> repository)
    {
        public List<AgencySlugHistory> Inserts { get; } = [];
        public List<AgencySlugHistory> Updates { get; } = [];

        public async Task ApplyAsync()
        {
            foreach (var row in Inserts) await repository.InsertAsync(row);
            foreach (var row in Updates) await repository.UpdateAsync(row);
        }
    }

    /// <summary>The bulk hour-exception request with the service and actor it runs for.</summary>
    private sealed partial class BulkExceptionContext(AgencyProfileService service, AgencyHourExceptionBulkModel model,
        AgencyProfileActor actor)
    {
        private readonly AgencyProfileService service = service;
        private readonly AgencyHourExceptionBulkModel model = model;
        private readonly AgencyProfileActor actor = actor;
    }

    private Task<AgencyProfileResult<AgencyBulkExceptionResult>> BulkUpsertExceptionsAsync(
        AgencyHourExceptionBulkModel model, AgencyProfileActor actor)
        => new BulkExceptionContext(this, model, actor).RunAsync();

    /// <summary>Old snapshots may miss fields or hold values of older shapes; those are skipped, not fatal.</summary>
    private static readonly JsonSerializer TolerantSnapshotSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        MissingMemberHandling = MissingMemberHandling.Ignore,
        NullValueHandling = NullValueHandling.Include,
        Error = (_, e) => e.ErrorContext.Handled = true,
    });

    /// <summary>Nulls are left out, so two proposals with the same values give the same JSON.</summary>
    private static readonly JsonSerializerSettings PayloadJsonSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
    };

    /// <summary>
    /// Field groups a version restore writes back. Publish status, slug and media stay as they are.
    /// </summary>
    private static readonly IReadOnlyCollection<AgencyFieldGroup> RestorableGroups =
    [
        AgencyFieldGroup.Identity, AgencyFieldGroup.Geo, AgencyFieldGroup.Contact, AgencyFieldGroup.Content,
        AgencyFieldGroup.Capability, AgencyFieldGroup.ServiceArea, AgencyFieldGroup.Seo,
    ];

    private static readonly TimeZoneInfo VietnamTimeZone = FindVietnamTimeZone();

    /// <summary>Sets the field and records it in changes only when the value really differs.</summary>
    private static void Track<T>(Dictionary<string, object?> changes, string field, T current, T next, Action<T> assign)
    {
        if (EqualityComparer<T>.Default.Equals(current, next)) return;
        changes[field] = new { from = current, to = next };
        assign(next);
    }

    /// <summary>Routes as text, one a line in page order: "Hà Nội – Hải Phòng (Điểm gửi) · thứ 2, 4, 6".</summary>
    private static string? RouteText(IEnumerable<(int ProductId, AgencyRouteRole Role, string? ScheduleNote, int SortOrder)> routes,
        IReadOnlyDictionary<int, string> productNames)
    {
        var lines = routes
            .OrderBy(r => r.SortOrder).ThenBy(r => r.ProductId)
            .Select(r => $"{productNames.GetValueOrDefault(r.ProductId) ?? $"#{r.ProductId}"} ({Describe(r.Role)})"
                         + (string.IsNullOrWhiteSpace(r.ScheduleNote) ? string.Empty : " · " + r.ScheduleNote.Trim()))
            .ToList();
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }
}

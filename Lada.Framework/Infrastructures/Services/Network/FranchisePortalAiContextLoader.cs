/*
 * Builds the context for one access code in a single async pass. It reads the code, the active
 * sections and the code's unlocked section ids, then attaches plain text only to unlocked non-data
 * sections, taking that text from their topic's published blocks. Price lines and a package label
 * are read only when an unlocked data section exists, and only for wards bound to the code's price
 * items. Block payloads are flattened by walking every JSON string, stripping HTML and dropping
 * values that look like links. Payloads that are not JSON are stripped as plain HTML.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Loads what the customer of an access code may see: the published text of the sections unlocked
/// for the code, the titles of the locked ones, and the prices of the code's wards.
/// </summary>
public partial class FranchisePortalAiContextLoader(
    IRepository<FranchisePortalAccessCode> codeRepository,
    IRepository<FranchisePortalSection> sectionRepository,
    IRepository<FranchisePortalAccessSection> accessSectionRepository,
    IRepository<FranchisePortalAccessPriceItem> priceItemRepository,
    IRepository<FranchisePriceVersion> priceVersionRepository,
    IRepository<FranchisePriceLine> priceLineRepository,
    IRepository<FranchisePackageTier> tierRepository,
    IRepository<Topic> topicRepository) : IFranchisePortalAiContextLoader
{
    /// <summary>
    /// Returns null only when no code has this id. An expired or inactive code still gets a full
    /// context with AccessCodeIsAlive set to false, so callers decide what to do with it.
    /// </summary>
    public async Task<FranchisePortalAiContext?> LoadAsync(int accessCodeId, string knowledge, int maxContextChars,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        var code = await codeRepository.Query().AsNoTracking().FirstOrDefaultAsync(c => c.Id == accessCodeId, cancellationToken);
        if (code is null) return null;

        // Inactive sections are dropped entirely, so they appear neither as unlocked text nor as
        // locked titles. The Id tie-break keeps the order stable when sort orders repeat.
        var sections = await sectionRepository.Query().AsNoTracking().Where(s => s.IsActive)
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToListAsync(cancellationToken);
        // A hash set, because it is probed once per section below; duplicate access rows collapse
        // into one id.
        var unlocked = (await accessSectionRepository.Query().AsNoTracking()
            .Where(a => a.AccessCodeId == accessCodeId).Select(a => a.SectionId).ToListAsync(cancellationToken)).ToHashSet();

        // Topics are found by id, else by the section's system name, the way the section screens link them.
        var topicIds = sections.Where(s => s.TopicId != null).Select(s => s.TopicId!.Value).ToList();
        var systemNames = sections.Select(s => FranchisePortalSectionRules.TopicSystemName(s.Code)).ToList();
        // One query fetches every candidate topic by either key, and the match for each section is
        // made in memory below. Only the columns needed for text are read.
        var topics = await topicRepository.Query().AsNoTracking()
            .Where(t => topicIds.Contains(t.Id) || (t.SystemName != null && systemNames.Contains(t.SystemName)))
            .Select(t => new { t.Id, t.SystemName, t.PublishedBlocksJson })
            .ToListAsync(cancellationToken);

        var sources = sections.Select(s =>
        {
            bool isUnlocked = unlocked.Contains(s.Id);
            bool isData = FranchisePortalSectionRules.IsDataSection(s.Kind);
            string text = string.Empty;
            // Locked sections and data sections keep an empty Text. A locked section contributes
            // only its title, and a data section's content comes from the price lines instead.
            if (isUnlocked && !isData)
            {
                // A topic linked by id wins over one found by the section's system name.
                var topic = topics.FirstOrDefault(t => t.Id == s.TopicId)
                            ?? topics.FirstOrDefault(t => t.SystemName == FranchisePortalSectionRules.TopicSystemName(s.Code));
                text = BlocksText(PublishedBlocks.TryDeserialize(topic?.PublishedBlocksJson));
            }
            return new FranchisePortalAiSectionSource
            {
                SectionId = s.Id, Title = s.Title, IsUnlocked = isUnlocked, IsDataSection = isData, Text = text,
            };
        }).ToList();

        // Prices are read only when a data section (the price table) is open to the code.
        var priceLines = new List<FranchisePortalAiPriceLine>();
        string? packageText = null;
        if (sources.Any(s => s.IsDataSection && s.IsUnlocked))
        {
            // Only price items bound to a ward are read. The number of these rows, duplicates
            // included, is the ward count used for the package label.
            var wardIds = await priceItemRepository.Query().AsNoTracking()
                .Where(p => p.AccessCodeId == accessCodeId && p.WardId != null)
                .Select(p => p.WardId!.Value).ToListAsync(cancellationToken);
            // With no wards, priceLines stays empty and packageText stays null.
            if (wardIds.Count > 0)
            {
                var current = FranchisePriceCoverage.CurrentVersionId(priceVersionRepository.Query());
                // Lines are limited to the current price version ids and the code's wards, sorted
                // by province then ward. They are projected to five columns in the query and
                // turned into records in memory.
                priceLines = (await priceLineRepository.Query().AsNoTracking()
                        .Where(l => current.Contains(l.VersionId) && wardIds.Contains(l.WardId))
                        .OrderBy(l => l.ProvinceName).ThenBy(l => l.WardName)
                        .Select(l => new { l.ProvinceName, l.WardName, l.FranchisePrice, l.VolumeDeposit, l.ExpectedVolume })
                        .ToListAsync(cancellationToken))
                    .Select(l => new FranchisePortalAiPriceLine(l.ProvinceName, l.WardName, l.FranchisePrice, l.VolumeDeposit, l.ExpectedVolume))
                    .ToList();
                var tiers = FranchisePackageTierRules.Ordered(await tierRepository.Query().AsNoTracking().ToListAsync(cancellationToken));
                var match = FranchisePackageTierRules.TierFor(tiers, wardIds.Count);
                // With 3 wards and a fitting tier, the label is "3 phường/xã — gói" followed by
                // the tier name. When TierFor reports BelowMin or gives no tier, the other wording
                // is used with the same count.
                packageText = match.Fit == FranchisePackageTierFit.BelowMin || match.Tier is null
                    ? $"{wardIds.Count} phường/xã — chưa đủ gói"
                    : $"{wardIds.Count} phường/xã — gói {match.Tier.Name}";
            }
        }

        return new FranchisePortalAiContext
        {
            AccessCodeId = code.Id,
            CustomerName = code.CustomerName,
            AccessCodeIsAlive = code.Status == FranchisePortalAccessCodeStatus.Active && code.ExpiresAt > now,
            ExpiresAt = code.ExpiresAt,
            Now = now,
            Knowledge = knowledge ?? string.Empty,
            MaxContextChars = maxContextChars,
            Sections = sources,
            PriceLines = priceLines,
            PackageText = packageText,
        };
    }

    /// <summary>Plain text of the blocks: titles and every text value of the payloads, HTML removed.</summary>
    private static string BlocksText(IReadOnlyList<PublishedBlock>? blocks)
    {
        if (blocks is null) return string.Empty;
        var text = new StringBuilder();
        // Each block contributes its title, when not blank, and then its payload strings, one per
        // line. The final Trim drops the trailing newline.
        foreach (var block in blocks)
        {
            if (!string.IsNullOrWhiteSpace(block.Title)) text.AppendLine(block.Title);
            foreach (var value in PayloadTexts(block.Payload)) text.AppendLine(value);
        }
        return text.ToString().Trim();
    }

    /// <summary>
    /// Yields nothing for a blank payload. Yields the whole payload as stripped text when it is not
    /// valid JSON, and otherwise each non-empty, non-link string found anywhere in the JSON.
    /// </summary>
    private static IEnumerable<string> PayloadTexts(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) yield break;
        // Parsing sits apart from the yields because C# does not allow yield return inside a try
        // block that has a catch clause.
        JsonDocument? doc = null;
        try { doc = JsonDocument.Parse(payload); }
        catch (JsonException) { }
        if (doc is null)
        {
            yield return PlainText(payload);
            yield break;
        }
        // The document is disposed only when the caller finishes or abandons the enumeration, so
        // string values are read while it is still open.
        using (doc)
        {
            foreach (var s in Strings(doc.RootElement).Select(PlainText).Where(s => s.Length > 0 && !LooksLikeLink(s)))
                yield return s;
        }
    }

    /// <summary>
    /// Walks the element depth-first, collecting string values from arrays and object property
    /// values in document order. Numbers, booleans and nulls are skipped, and property names are
    /// never included.
    /// </summary>
    private static IEnumerable<string> Strings(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => [e.GetString() ?? string.Empty],
        JsonValueKind.Array => e.EnumerateArray().SelectMany(Strings).ToList(),
        JsonValueKind.Object => e.EnumerateObject().SelectMany(p => Strings(p.Value)).ToList(),
        _ => [],
    };

    /// <summary>
    /// A value counts as a link only when it has no space and either starts with http or a slash,
    /// or contains fa-. For example, "/img/a.png" is dropped, while "see /img" is kept because of
    /// its space.
    /// </summary>
    private static bool LooksLikeLink(string s) =>
        !s.Contains(' ') && (s.StartsWith("http", StringComparison.OrdinalIgnoreCase) || s.StartsWith('/') || s.Contains("fa-"));

    /// <summary>
    /// Tags become spaces before entities are decoded, so encoded markup survives as text. For
    /// example, "&lt;p&gt;A&amp;amp;B&lt;/p&gt;\n&lt;p&gt;C&lt;/p&gt;" becomes "A&amp;B C" once
    /// whitespace runs collapse and the ends are trimmed.
    /// </summary>
    private static string PlainText(string html) =>
        Spaces().Replace(WebUtility.HtmlDecode(Tags().Replace(html, " ")), " ").Trim();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tags();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}

/*
 * Matches maintenance slip lines to a catalogue of component types and maintenance attributes in
 * two passes. MatchDeterministic settles lines whose normalized name matches the catalogue. Lines
 * left without a decision can go to a language model, with prompts from BuildMatchSystem and
 * BuildMatchUserPrompt. ApplyLlmMatches then checks the model's reply against the same catalogue
 * before turning it into items. Normalize is the shared key for every name comparison in both
 * passes.
 */
using System.Globalization;
using System.Text;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Matches maintenance slip lines to the component catalogue. Names are compared in a normalized
/// form: lower case, without Vietnamese marks (đ becomes d), letters and digits only, single
/// spaces between words.
/// </summary>
public static partial class MaintenanceLineMatcher
{
    /// <summary>
    /// For example, "  Lọc dầu (động cơ)!" becomes "loc dau dong co": marks are stripped,
    /// punctuation becomes a single space and the ends are trimmed.
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Lower-casing comes before the 'đ' replacement, so a capital 'Đ' is lowered first and
        // then replaced as well.
        var decomposed = text.Trim().ToLowerInvariant()
            .Replace('đ', 'd')
            .Normalize(NormalizationForm.FormD);

        var sb = new StringBuilder(decomposed.Length);
        bool pendingSpace = false;
        foreach (var ch in decomposed)
        {
            // After FormD, accents are separate combining characters and are dropped here, so ơ
            // becomes o and ầ becomes a.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(ch))
            {
                // A run of separators becomes one space, and only between words: nothing is added
                // before the first word or after the last.
                if (pendingSpace && sb.Length > 0)
                    sb.Append(' ');
                pendingSpace = false;
                sb.Append(ch);
            }
            else
            {
                pendingSpace = true;
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Matches a line by its normalized name: exact code, name or alias of a component type first,
    /// then exact name of a maintenance attribute, then the longest type name or alias contained
    /// in the line. Anything else stays unmatched for the model.
    /// </summary>
    public static MaintenanceSlipLineMatchItem MatchDeterministic(SlipLine line, MatchCatalog catalog)
    {
        var item = new MaintenanceSlipLineMatchItem { LineIndex = line.Index };
        // NormalizedName is used unless it is blank, in which case RawText is used; either way it
        // is normalized again. An empty name or a null catalogue returns the item with no
        // decision.
        var name = Normalize(string.IsNullOrWhiteSpace(line.NormalizedName) ? line.RawText : line.NormalizedName);
        if (name.Length == 0 || catalog == null)
            return item;

        // Catalogue order settles ties. The first type whose code, name or alias equals the line
        // wins, so an earlier type's alias beats a later type's exact name.
        foreach (var type in catalog.Types)
        {
            if (Normalize(type.Code) == name || Normalize(type.Name) == name)
                return MatchedType(item, type, "catalog", "high", "Trùng tên bộ phận trong danh mục");
            if (type.Aliases != null && type.Aliases.Any(a => Normalize(a) == name))
                return MatchedType(item, type, "alias", "high", "Trùng tên gọi khác đã ghi nhớ");
        }

        // Attributes are tried only after no type matched exactly.
        var attribute = catalog.Attributes.FirstOrDefault(a => Normalize(a.Name) == name);
        if (attribute != null)
        {
            item.Decision = MaintenanceSlipLineMatchItem.Matched;
            item.TargetType = MaintenanceSlipLineMatchItem.TargetAttribute;
            item.AttributeId = attribute.Id;
            item.AttributeName = attribute.Name;
            item.Source = "catalog";
            item.Confidence = "high";
            item.Reason = "Trùng tên hạng mục bảo dưỡng";
            return item;
        }

        // Only names and aliases count here, not codes, and only keys of at least 3 characters.
        // Spaces are added around both strings so keys match whole words: "loc dau" is found in
        // "thay loc dau may", but "dau" is not found in "daum". The longest key wins; among keys
        // of equal length, catalogue order holds because OrderByDescending is stable.
        var contained = catalog.Types
            .SelectMany(t => new[] { t.Name }.Concat(t.Aliases ?? Array.Empty<string>()).Select(n => (Type: t, Key: Normalize(n))))
            .Where(x => x.Key.Length >= 3 && (" " + name + " ").Contains(" " + x.Key + " "))
            .OrderByDescending(x => x.Key.Length)
            .FirstOrDefault();
        // When nothing is contained, FirstOrDefault yields a default tuple whose Type is null.
        if (contained.Type != null)
            return MatchedType(item, contained.Type, "catalog", "medium", "Tên dòng chứa tên bộ phận");

        return item;
    }

    /// <summary>The system prompt: the rules and the whole catalogue the model may choose from.</summary>
    public static string BuildMatchSystem(MatchCatalog catalog)
    {
        // The codes and names written here are what ApplyLlmMatches later checks against. Codes
        // are compared case-insensitively after trimming, and attribute names are compared after
        // Normalize.
        var sb = new StringBuilder();
        sb.AppendLine("Bạn khớp từng dòng phiếu sửa chữa/bảo dưỡng xe tải với danh mục dưới đây.");
        sb.AppendLine("- decision = \"match\": dòng là một bộ phận (target.type = \"componentType\", target.code = mã trong danh mục) hoặc một hạng mục (target.type = \"attribute\", target.attributeName = tên trong danh mục).");
        sb.AppendLine("- decision = \"new\": dòng là phụ tùng/vật tư chưa có trong danh mục; điền proposal (tên, nhóm, mã gợi ý).");
        sb.AppendLine("- decision = \"skip\": dòng không cần theo dõi (nhân công, phí, chiết khấu...).");
        sb.AppendLine("Chỉ dùng mã và tên có trong danh mục; không chắc thì để confidence = \"low\".");
        sb.AppendLine();
        sb.AppendLine("Danh mục bộ phận (mã: tên [nhóm] (tên khác)):");
        foreach (var type in catalog.Types)
        {
            sb.Append("- ").Append(type.Code).Append(": ").Append(type.Name).Append(" [").Append(type.Group).Append(']');
            if (type.Aliases is { Count: > 0 })
                sb.Append(" (").Append(string.Join("; ", type.Aliases)).Append(')');
            sb.AppendLine();
        }
        sb.AppendLine();
        sb.AppendLine("Danh mục hạng mục bảo dưỡng:");
        foreach (var attribute in catalog.Attributes)
            sb.Append("- ").AppendLine(attribute.Name);
        return sb.ToString();
    }

    /// <summary>The user prompt: one line per slip line still unmatched, keyed by its index.</summary>
    public static string BuildMatchUserPrompt(IEnumerable<SlipLine> lines)
    {
        // Each line becomes "index | normalized name | kind | raw text". ApplyLlmMatches keys the
        // model's answers by lineIndex against the pending indexes.
        var sb = new StringBuilder();
        sb.AppendLine("Các dòng cần khớp (lineIndex | tên đã chuẩn hoá | loại | nguyên văn):");
        foreach (var line in lines)
            sb.Append(line.Index).Append(" | ").Append(line.NormalizedName).Append(" | ").Append(line.Kind)
                .Append(" | ").AppendLine(line.RawText);
        return sb.ToString();
    }

    /// <summary>
    /// Turns the model's answers into match items, keyed by line index. Only pending lines are
    /// taken; a target that is not in the catalogue leaves the line unmatched with a warning.
    /// </summary>
    public static Dictionary<int, MaintenanceSlipLineMatchItem> ApplyLlmMatches(
        IReadOnlyList<SlipLine> pending, LineMatchResponse? response, MatchCatalog catalog)
    {
        var result = new Dictionary<int, MaintenanceSlipLineMatchItem>();
        // A null response or a null Matches list gives an empty dictionary.
        if (response?.Matches == null)
            return result;

        var pendingIndexes = pending.Select(l => l.Index).ToHashSet();
        foreach (var entry in response.Matches)
        {
            // Entries for lines that are not pending are dropped. Only the first entry for each
            // line counts, so a repeated lineIndex cannot overwrite an earlier answer.
            if (!pendingIndexes.Contains(entry.LineIndex) || result.ContainsKey(entry.LineIndex))
                continue;

            var item = new MaintenanceSlipLineMatchItem
            {
                LineIndex = entry.LineIndex,
                Source = "ai",
                Confidence = string.IsNullOrWhiteSpace(entry.Confidence) ? "low" : entry.Confidence,
                Reason = entry.Reason
            };

            // An unknown decision still stores the item, with the model's confidence and reason
            // but no Decision set. A match whose target is of an unknown type is stored the same
            // way, without a warning.
            switch (entry.Decision)
            {
                case MaintenanceSlipLineMatchItem.Matched:
                    if (entry.Target?.Type == MaintenanceSlipLineMatchItem.TargetComponentType)
                    {
                        // The suggested code is trimmed and compared case-insensitively with
                        // catalogue codes.
                        var type = catalog.Types.FirstOrDefault(t => string.Equals(t.Code, entry.Target.Code?.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (type != null)
                        {
                            item.Decision = MaintenanceSlipLineMatchItem.Matched;
                            item.TargetType = MaintenanceSlipLineMatchItem.TargetComponentType;
                            item.ComponentTypeId = type.Id;
                            item.ComponentTypeCode = type.Code;
                            item.ComponentTypeName = type.Name;
                        }
                        else
                        {
                            item.Warnings.Add($"AI gợi ý mã bộ phận \"{entry.Target.Code}\" không có trong danh mục.");
                        }
                    }
                    else if (entry.Target?.Type == MaintenanceSlipLineMatchItem.TargetAttribute)
                    {
                        var key = Normalize(entry.Target.AttributeName);
                        var attribute = catalog.Attributes.FirstOrDefault(a => Normalize(a.Name) == key);
                        if (attribute != null)
                        {
                            item.Decision = MaintenanceSlipLineMatchItem.Matched;
                            item.TargetType = MaintenanceSlipLineMatchItem.TargetAttribute;
                            item.AttributeId = attribute.Id;
                            item.AttributeName = attribute.Name;
                        }
                        else
                        {
                            item.Warnings.Add($"AI gợi ý hạng mục \"{entry.Target.AttributeName}\" không có trong danh mục.");
                        }
                    }
                    break;
                case MaintenanceSlipLineMatchItem.New:
                    item.Decision = MaintenanceSlipLineMatchItem.New;
                    if (entry.Proposal != null)
                    {
                        // GroupType is parsed case-insensitively as a TruckComponentGroup name; a
                        // missing or unparseable value gives null. A New decision without a
                        // proposal is kept with no proposal.
                        item.Proposal = new MaintenanceSlipProposalItem
                        {
                            Kind = entry.Proposal.Kind ?? string.Empty,
                            Name = entry.Proposal.Name,
                            GroupType = Enum.TryParse<TruckComponentGroup>(entry.Proposal.GroupType, true, out var group)
                                ? (int)group
                                : null,
                            SuggestedCode = entry.Proposal.SuggestedCode,
                            Note = entry.Proposal.Note
                        };
                    }
                    break;
                case MaintenanceSlipLineMatchItem.Skip:
                    item.Decision = MaintenanceSlipLineMatchItem.Skip;
                    break;
            }

            result[entry.LineIndex] = item;
        }

        return result;
    }

    /// <summary>
    /// Fills in the given item and returns that same instance, so callers can return it directly.
    /// </summary>
    private static MaintenanceSlipLineMatchItem MatchedType(MaintenanceSlipLineMatchItem item, MatchCatalogType type,
        string source, string confidence, string reason)
    {
        item.Decision = MaintenanceSlipLineMatchItem.Matched;
        item.TargetType = MaintenanceSlipLineMatchItem.TargetComponentType;
        item.ComponentTypeId = type.Id;
        item.ComponentTypeCode = type.Code;
        item.ComponentTypeName = type.Name;
        item.Source = source;
        item.Confidence = confidence;
        item.Reason = reason;
        return item;
    }
}

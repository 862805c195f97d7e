using System.Text;
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// Kiểm một đoạn text theo ContentGateRules.All. Không rewrite, không auto-fix.
///
/// Khớp luật HARD ở cột không nội bộ là lỗi cứng (CONTENT_GATE_FAILED, chặn lưu);
/// các khớp còn lại chỉ là cảnh báo.
/// </summary>
public static class ContentGateText
{
    /// <summary>
    /// This overload returns a fresh result holding only this field's findings.
    /// </summary>
    public static ContentStoreValidationResult Check(
        string field,
        string text,
        bool isInternal = false)
    {
        ContentStoreValidationResult result = new ContentStoreValidationResult();

        Check(field, text, isInternal, result);

        return result;
    }

    /// <param name="isInternal">
    /// Cột text chỉ dùng nội bộ (ví dụ Brief.*): mọi finding được hạ thành cảnh báo
    /// và Message được gắn thêm ContentGateService.InternalFieldNote.
    /// </param>
    public static void Check(
        string field,
        string text,
        bool isInternal,
        ContentStoreValidationResult result)
    {
        // A null result throws. Null or empty text returns without adding any findings.
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        // Normalizing again here gives callers outside ContentGateService NFC as well.
        // Re-normalizing text that is already NFC leaves it unchanged.
        string normalized = NormalizeUnicode(text);

        if (normalized.Length == 0)
        {
            return;
        }

        // Findings are added grouped in the order of ContentGateRules.All.
        foreach (GateRule rule in ContentGateRules.All)
        {
            ApplyRule(rule, field, normalized, isInternal, result);
        }
    }

    /// <summary>
    /// Báo các khớp của một luật trên một cột, tối đa
    /// ContentGateService.MaxIssuesPerRuleAndField finding.
    /// </summary>
    private static void ApplyRule(
        GateRule rule,
        string field,
        string text,
        bool isInternal,
        ContentStoreValidationResult result)
    {
        // Only reportable matches count toward the cap; matches rejected by IsReportable don't use
        // it up. Returning after the cap also stops enumerating the remaining matches.
        int reported = 0;

        foreach (Match match in rule.Pattern.Matches(text))
        {
            if (!IsReportable(rule.Kind, text, match))
            {
                continue;
            }

            string line = $"dòng {ContentStoreText.LineNumberAt(text, match.Index)}";
            string detail = ContentStoreText.ExcerptAround(text, match.Index, match.Length, 80);

            // A hard rule on an internal field is downgraded to a warning. Soft rules are always
            // warnings.
            if (rule.IsHard && !isInternal)
            {
                result.AddError(
                    "CONTENT_GATE_FAILED",
                    rule.Code,
                    field,
                    rule.Message,
                    line,
                    detail);
            }
            else
            {
                result.AddWarning(
                    rule.Code,
                    field,
                    isInternal
                        ? rule.Message + ContentGateService.InternalFieldNote
                        : rule.Message,
                    line,
                    detail);
            }

            reported += 1;

            if (reported >= ContentGateService.MaxIssuesPerRuleAndField)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Lọc ngữ cảnh cho các luật không phải Plain. Luật Plain báo mọi khớp.
    /// </summary>
    private static bool IsReportable(GateRuleKind kind, string text, Match match)
    {
        switch (kind)
        {
            case GateRuleKind.LadaSubjectSameSentence:
                return HasLadaSubjectBefore(text, match);
            case GateRuleKind.NoDigitInSentence:
                return !SentenceHasDigit(text, match);
            default:
                return true;
        }
    }

    /// <summary>
    /// Câu chứa khớp được giới hạn bởi ./!/?/\n hoặc đầu/cuối text.
    /// </summary>
    private static void SentenceBounds(string text, Match match, out int start, out int end)
    {
        start = match.Index;
        // start stops just after the previous delimiter, and end stops on the next one
        // (exclusive). A dot inside a number such as 1.500 also ends a sentence. '\r' is not a
        // delimiter.
        while (start > 0 && Array.IndexOf(SentenceDelimiters, text[start - 1]) < 0)
        {
            start -= 1;
        }

        end = match.Index + match.Length;
        while (end < text.Length && Array.IndexOf(SentenceDelimiters, text[end]) < 0)
        {
            end += 1;
        }
    }

    /// <summary>
    /// True nếu trong cùng câu, trước khớp có tên thương hiệu và giữa tên thương hiệu
    /// cuối cùng với khớp không có từ phủ định.
    /// </summary>
    private static bool HasLadaSubjectBefore(string text, Match match)
    {
        SentenceBounds(text, match, out int sentenceStart, out _);

        string before = text.Substring(sentenceStart, match.Index - sentenceStart);
        Match lastLada = null;

        // Only the last brand mention before the match counts. "NORTHWAY không phủ toàn quốc" is
        // not reported because a negation sits between the two, while "NORTHWAY phủ toàn quốc" is
        // reported.
        foreach (Match ladaMatch in LadaWord.Matches(before))
        {
            lastLada = ladaMatch;
        }

        if (lastLada == null)
        {
            return false;
        }

        string between = before.Substring(lastLada.Index + lastLada.Length);

        return !NegationWord.IsMatch(between);
    }

    /// <summary>
    /// True nếu cùng câu có bất kỳ chữ số nào, trước hay sau khớp.
    /// </summary>
    private static bool SentenceHasDigit(string text, Match match)
    {
        SentenceBounds(text, match, out int start, out int end);

        for (int i = start; i < end; i += 1)
        {
            // Any Unicode decimal digit counts, whether before or after the match.
            if (char.IsDigit(text[i]))
            {
                return true;
            }
        }

        return false;
    }

    internal static string NormalizeUnicode(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        try
        {
            // Normalize throws ArgumentException on invalid UTF-16 such as a lone surrogate. The
            // raw text is then scanned unchanged.
            return text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            return text;
        }
    }

    /// <summary>Ký tự kết thúc câu.</summary>
    private static readonly char[] SentenceDelimiters = new[] { '.', '!', '?', '\n' };

    /// <summary>
    /// Because it shares the rule Options, the brand name matches in any letter case.
    /// </summary>
    private static readonly Regex LadaWord = new Regex(@"\bNORTHWAY\b", ContentGateRules.Options);

    private static readonly Regex NegationWord =
        new Regex(
            @"\b(không|chưa|chẳng)\b",
            ContentGateRules.Options);
}

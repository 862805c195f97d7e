/*
 * Holds the shared rules for agency intro and FAQ content. HtmlToText reduces HTML to trimmed
 * plain lines. Those lines feed the word count, the phone-number regex, the trigram sets used for
 * Jaccard duplicate detection and the content gate. The FAQ helpers parse, validate and serialize
 * a JSON array of Q/A pairs. FaqTexts and MediaTexts turn content into field-labelled texts that
 * FindPhones and GateErrors scan as one list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Infrastructures.Helpers;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Quy tắc giới thiệu / FAQ của trang bưu cục.
    ///
    /// Mọi thứ hiển thị ở trang công khai phải qua các hàm này —
    /// số điện thoại KHÔNG được lọt ra trang công khai.
    /// </summary>
    public static partial class AgencyContentRules
    {
        // --- Độ dài giới thiệu (tính theo CHỮ, ăn cả tiếng Việt) ---
        public const int IntroMinWords = 150;
        /// <summary>
        /// The intro word range checked by the publish preconditions is 150 to 400 inclusive.
        /// </summary>
        public const int IntroMaxWords = 400;
        public const int IntroMaxLength = 20_000;

        /// <summary>Từ 80% nội dung trùng một bưu cục khác là trùng trang.</summary>
        public const int DuplicatePercent = 80;

        // --- FAQ ---
        public const int FaqMaxItems = 10;
        /// <summary>
        /// These are limits on the trimmed text, enforced by ValidateFaq.
        /// </summary>
        public const int FaqQuestionMaxLength = 300;
        public const int FaqAnswerMaxLength = 2000;

        // Số bắt đầu bằng 0 hoặc +84; các nhóm số cách nhau bằng dấu cách, chấm hoặc gạch.
        // Không bắt khi đứng sát chữ số, dấu chấm hay dấu phẩy (số tiền, dãy số dài).
        [GeneratedRegex(@"(?<![\d+.,])(\+84|0)\s?\d{2,4}\)?[\s.\-]?\d{3,4}[\s.\-]?\d{3,4}(?![\d]|[.,]\d)")]
        private static partial Regex PhonePattern();

        /// <summary>
        /// Singleline lets the lazy body cross newlines, and the \1 backreference requires the
        /// closing tag to have the same name as the opening one.
        /// </summary>
        [GeneratedRegex(@"<\s*(script|style)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
        private static partial Regex ScriptOrStyle();

        /// <summary>
        /// Matches br tags and the closing tags of block elements, which HtmlToText turns into
        /// newlines.
        /// </summary>
        [GeneratedRegex(@"<\s*br\s*/?\s*>|<\s*/\s*(p|div|li|h[1-6]|tr|blockquote|section|table|ul|ol|dt|dd|pre|figure|figcaption)\s*>", RegexOptions.IgnoreCase)]
        private static partial Regex BlockBreak();

        [GeneratedRegex(@"<[^>]*>")]
        private static partial Regex AnyTag();

        [GeneratedRegex(@"[^a-z0-9]+")]
        private static partial Regex NonAlphaNum();

        // ------------------------------------------------------------------
        // HTML → chữ thường
        // ------------------------------------------------------------------

        /// <summary>
        /// Dùng chung cho đếm từ, dò số điện thoại, đối chiếu trùng lặp và cổng nội dung.
        /// </summary>
        public static string HtmlToText(string? html)
        {
            // Null, empty or whitespace-only HTML yields an empty string, which callers treat as
            // "no intro".
            if (string.IsNullOrWhiteSpace(html))
                return string.Empty;

            // Script and style blocks are removed with their contents before the generic tag
            // strip, which would otherwise leave their code behind as visible text.
            var text = ScriptOrStyle().Replace(html, " ");
            text = BlockBreak().Replace(text, "\n");   // dấu ngắt hàng phải sống qua bước xóa thẻ
            text = AnyTag().Replace(text, string.Empty);
            // Entities are decoded only after the tags are stripped, so an encoded "&lt;b&gt;"
            // stays literal text instead of being removed as a tag; non-breaking spaces become
            // plain spaces so that whitespace splitting sees them.
            text = System.Net.WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            text = ContentGateText.NormalizeUnicode(text);

            // Each line is trimmed but blank inner lines are kept, so the line numbers in phone
            // hits match this text.
            var lines = text.Split('\n').Select(l => l.Trim());

            return string.Join("\n", lines).Trim('\n');
        }

        /// <summary>
        /// Splitting with a null separator splits on any whitespace; a token counts only if it
        /// contains a letter or digit, so a lone "—" or "..." is not a word.
        /// </summary>
        public static int CountWords(string? plainText)
            => string.IsNullOrWhiteSpace(plainText)
                ? 0
                : plainText.Split((char[]?)null, System.StringSplitOptions.RemoveEmptyEntries)
                    .Count(token => token.Any(char.IsLetterOrDigit));

        // ------------------------------------------------------------------
        // Số điện thoại
        // ------------------------------------------------------------------

        public static List<AgencyPhoneHit> FindPhones(string field, string? plainText)
        {
            var hits = new List<AgencyPhoneHit>();
            if (string.IsNullOrEmpty(plainText))
                return hits;

            // Example "0912 345 678": the match starts with 0, then "912", a space, "345", a
            // space, "678". A digit, "+", "." or "," directly before the number blocks the match,
            // and so does a digit directly after it.
            foreach (Match match in PhonePattern().Matches(plainText))
            {
                var lastBreak = match.Index == 0
                    ? -1 : plainText.LastIndexOf('\n', match.Index - 1);
                var line = 1 + plainText.AsSpan(0, match.Index).Count('\n');

                hits.Add(new AgencyPhoneHit(field, line, match.Index - lastBreak, match.Value));
            }

            return hits;
        }

        public static string PhoneMessage(AgencyPhoneHit hit)
            => $"{hit.Field} ({hit.Position}) có số điện thoại \"{hit.Value}\" — không ghi số trong nội dung; khách gọi số chính của bưu cục.";

        // ------------------------------------------------------------------
        // Trùng lặp (Jaccard trên trigram khớp biên từ)
        // ------------------------------------------------------------------

        /// <summary>Khớp 3 ký tự trên văn bản đã bỏ dấu và không phân biệt hoa thường.</summary>
        public static HashSet<string> Trigrams(string? plainText)
        {
            var grams = new HashSet<string>(System.StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(plainText))
                return grams;

            // The StringHelper.ConvertToUnsign result is FormC-normalized and lowercased, then
            // every run of characters outside a–z and 0–9 becomes a space before splitting into
            // tokens.
            foreach (var token in NonAlphaNum()
                .Replace(StringHelper.ConvertToUnsign(plainText).Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant(), " ")
                .Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Two leading spaces and one trailing space mark word edges. Token "ab" becomes "
                // ab " and yields "  a", " ab" and "ab ", so a token of n characters gives n + 2
                // grams.
                var padded = "  " + token + " ";
                for (var i = 0; i + 3 <= padded.Length; i++)
                    grams.Add(padded.Substring(i, 3));
            }

            return grams;
        }

        public static (int Intersection, int Union) Overlap(IReadOnlySet<string> a, IReadOnlySet<string> b)
        {
            // The smaller set is iterated and the larger one probed. The union is |a| + |b| −
            // common: with 100 and 90 grams sharing 80, that gives 80 / 110.
            var (small, large) = a.Count <= b.Count ? ((IReadOnlySet<string>)a, (IReadOnlySet<string>)b) : (b, a);
            var common = small.Count(large.Contains);
            return (common, a.Count + b.Count - common);
        }

        /// <summary>
        /// Integer form of intersection/union ≥ 80%: 80 of 100 gives 8000 ≥ 8000, a duplicate; 80
        /// of 110 gives 8000 &lt; 8800, not a duplicate. An empty union is never a duplicate.
        /// </summary>
        public static bool IsDuplicate(int intersection, int union)
            => union > 0 && intersection * 100 >= union * DuplicatePercent;

        /// <summary>
        /// Corpus entries go through the same HtmlToText and Trigrams path as the intro under
        /// check, so the two sets are comparable.
        /// </summary>
        public static AgencyIntroFingerprint Fingerprint(int agencyId, string? displayName, string? introHtml)
            => new()
            {
                AgencyId = agencyId,
                DisplayName = displayName ?? string.Empty,
                Trigrams = Trigrams(HtmlToText(introHtml)),
            };

        // ------------------------------------------------------------------
        // FAQ (JSON mảng [{ "Q": "...", "A": "..." }])
        // ------------------------------------------------------------------

        /// <summary>
        /// Trả danh sách câu hỏi, hoặc null nếu không đúng định dạng. Chuỗi trống = danh sách rỗng.
        /// </summary>
        public static List<AgencyFaqItem>? ParseFaq(string? json)
        {
            // Blank input means "no FAQ" and gives an empty list, not a format error; SerializeFaq
            // writes null for an empty list, so the two round-trip.
            if (string.IsNullOrWhiteSpace(json))
                return new List<AgencyFaqItem>();

            try
            {
                // Valid JSON that is not an array, such as an object or a string, is rejected with
                // null.
                if (Newtonsoft.Json.Linq.JToken.Parse(json) is not Newtonsoft.Json.Linq.JArray arr)
                    return null;

                var items = new List<AgencyFaqItem>();
                foreach (var token in arr)
                {
                    if (token is not Newtonsoft.Json.Linq.JObject obj)
                        return null;

                    // Keys match case-insensitively, so "q" and "a" are accepted; a missing key
                    // gives null, which fails the string-type test below.
                    var q = obj.GetValue("Q", System.StringComparison.OrdinalIgnoreCase);
                    var a = obj.GetValue("A", System.StringComparison.OrdinalIgnoreCase);
                    if (q?.Type != Newtonsoft.Json.Linq.JTokenType.String ||
                        a?.Type != Newtonsoft.Json.Linq.JTokenType.String)
                        return null;

                    // Values are trimmed here, so ValidateFaq's empty and length checks apply to
                    // the trimmed text.
                    items.Add(new AgencyFaqItem { Q = q.Value<string>()!.Trim(), A = a.Value<string>()!.Trim() });
                }

                return items;
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                // Only malformed JSON is mapped to null here; other exception types are not
                // caught.
                return null;
            }
        }

        /// <summary>
        /// Returns the first problem as a message, checking the item count before any item, or null
        /// when every item passes.
        /// </summary>
        public static string? ValidateFaq(IReadOnlyList<AgencyFaqItem> items)
        {
            if (items.Count > FaqMaxItems)
                return $"Tối đa {FaqMaxItems} câu hỏi thường gặp.";

            // Messages number items from 1, while FaqTexts labels fields from 0.
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].Q.Length == 0 || items[i].A.Length == 0)
                    return $"Câu hỏi thứ {i + 1}: phải có cả câu hỏi và câu trả lời.";
                if (items[i].Q.Length > FaqQuestionMaxLength)
                    return $"Câu hỏi thứ {i + 1} dài quá {FaqQuestionMaxLength} ký tự.";
                if (items[i].A.Length > FaqAnswerMaxLength)
                    return $"Câu trả lời thứ {i + 1} dài quá {FaqAnswerMaxLength} ký tự.";
            }

            return null;
        }

        public static string? SerializeFaq(IReadOnlyList<AgencyFaqItem> items)
            => items.Count == 0 ? null : Newtonsoft.Json.JsonConvert.SerializeObject(items);

        /// <summary>
        /// Question and answer texts are used as parsed, without HtmlToText.
        /// </summary>
        public static IEnumerable<AgencyPublicText> FaqTexts(IReadOnlyList<AgencyFaqItem> items)
            => items.SelectMany((item, i) => new[]
            {
                new AgencyPublicText($"Faq[{i}].Q", item.Q),
                new AgencyPublicText($"Faq[{i}].A", item.A),
            });

        /// <summary>
        /// Fields are keyed by the media id rather than by list position; blank alt text or
        /// captions produce nothing.
        /// </summary>
        public static IEnumerable<AgencyPublicText> MediaTexts(int mediaId, string? altText, string? caption)
        {
            if (!string.IsNullOrWhiteSpace(altText))
                yield return new AgencyPublicText($"Media[{mediaId}].AltText", altText!);
            if (!string.IsNullOrWhiteSpace(caption))
                yield return new AgencyPublicText($"Media[{mediaId}].Caption", caption!);
        }

        public static List<AgencyPhoneHit> FindPhones(IEnumerable<AgencyPublicText> texts)
            => texts.SelectMany(t => FindPhones(t.Field, t.Text)).ToList();

        // ------------------------------------------------------------------
        // Cổng nội dung
        // ------------------------------------------------------------------

        public static List<ContentStoreIssue> GateErrors(IEnumerable<AgencyPublicText> texts)
        {
            // One result collects the errors from every text, so the returned list covers all
            // fields in input order.
            var result = new ContentStoreValidationResult();
            foreach (var t in texts)
                ContentGateText.Check(t.Field, t.Text, isInternal: false, result);

            return result.Errors;
        }

        /// <summary>
        /// Brings field, position, gate message, excerpt and rule together into one line.
        /// </summary>
        public static string GateMessage(ContentStoreIssue issue)
            => $"{issue.Field} ({issue.Position}): {issue.Message} — \"{issue.Excerpt}\" [{issue.Rule}]";
    }

    /// <summary>Một nội dung hiển thị trên trang công khai.</summary>
    public sealed record AgencyPublicText(string Field, string Text);

    public sealed record AgencyPhoneHit(string Field, int Line, int Column, string Value)
    {
        /// <summary>
        /// Line and Column are both 1-based, as computed in FindPhones.
        /// </summary>
        public string Position => $"dòng {Line}, ký tự {Column}";
    }

    public sealed class AgencyFaqItem
    {
        /// <summary>
        /// Defaults to empty so that ValidateFaq can test the length without a null check.
        /// </summary>
        public string Q { get; set; } = string.Empty;
        public string A { get; set; } = string.Empty;
    }
}

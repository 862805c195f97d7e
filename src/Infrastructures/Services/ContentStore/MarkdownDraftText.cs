using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Tiện ích đọc draft markdown phẳng: mỗi dòng "NHÃN: nội dung" tách thành nhãn/giá trị, nhận dạng heading
    /// "### H2: ...", kích thước ảnh "WxH", và tạo khoá so khớp nhãn/enum.
    /// </summary>
    public static class MarkdownDraftText
    {
        /// <summary>
        /// Strips any run of heading hashes, bullet markers and short list numbers, so "- 1. ###
        /// H2: x" becomes "H2: x".
        /// </summary>
        private static readonly Regex LeadingMarkers = new Regex(@"^\s*(?:#{1,6}\s*|[-*+]\s+|\d{1,2}[.)]\s+)*", RegexOptions.Compiled);
        /// <summary>
        /// Removes bold, italic and backtick marks anywhere in the line, not only at the start.
        /// </summary>
        private static readonly Regex Emphasis = new Regex(@"(\*{1,3}|_{1,3}|`)", RegexOptions.Compiled);
        /// <summary>
        /// Labels starting with PROMPT or KHUON (with or without the accent) get the longer colon
        /// search window.
        /// </summary>
        private static readonly Regex LongHeadLabel = new Regex(@"^\s*(?:PROMPT|KHU[ÔO]N)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>Heading markdown "### H2: text" — group 1 là dấu # (cấp), group 2 là phần chữ.</summary>
        public static readonly Regex Heading = new Regex(@"^(#{1,6})\s+(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Matches the "H2: text" form left after StripMarkers; both the ASCII and the full-width
        /// colon are accepted.
        /// </summary>
        public static readonly Regex HeadingLevelPrefix = new Regex(@"^H([1-6])\s*[:：]\s*(.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Both sides must have 2 to 5 digits, so "1200x628" matches but "8x8" does not; x, ×, X
        /// and * all act as the separator.
        /// </summary>
        public static readonly Regex Size = new Regex(@"(\d{2,5})\s*[x×X\*]\s*(\d{2,5})", RegexOptions.Compiled);

        /// <summary>Đầu dòng "NHÃN:" → (nhãn, ghi chú trong ngoặc nếu có, giá trị). False nếu dòng không phải cột.</summary>
        public static bool TrySplitLabel(string line, out string label, out string paren, out string value)
        {
            label = string.Empty; paren = string.Empty; value = string.Empty;
            // The label is searched in the stripped text, so "**SEO Title**: x" yields the label
            // "SEO Title".
            var text = StripMarkers(line);
            if (text.Length == 0) return false;
            var limit = LongHeadLabel.IsMatch(text) ? 180 : 60; // prompt ảnh viết dài hơn tên cột thường
            var colon = -1;
            // Only the first 60 (or 180) characters are scanned; a colon further in means the line
            // is plain prose, not a column.
            for (var i = 0; i < text.Length && i < limit; i++)
            {
                if ((text[i] != ':') && (text[i] != '：')) continue; // dấu ':' toàn khổ cũng nhận
                // A colon at the end of the text counts as a separator because the missing next
                // character is treated as a space.
                var next = i + 1 < text.Length ? text[i + 1] : ' ';
                if (next == '/' || char.IsDigit(next)) continue; // "https://" hoặc giờ "10:30" không phải dấu tách nhãn
                colon = i;
                break;
            }
            var head = colon > 0 ? text.Substring(0, colon).Trim() : string.Empty;
            // A colon at index 0 gives an empty label and is rejected, as is any head containing
            // square brackets.
            if (colon <= 0 || head.Contains('[') || head.Contains(']')) return false; // không ":" hoặc là link markdown
            value = text.Substring(colon + 1).Trim();
            var open = head.IndexOf('(');
            // "open > 0" means the parenthesis must follow some label text; "Tên (ghi chú): x"
            // gives label "Tên" and paren "ghi chú".
            if (open > 0 && head.EndsWith(")", StringComparison.Ordinal))
            {
                paren = head.Substring(open + 1, head.Length - open - 2).Trim();
                head = head.Substring(0, open).Trim();
            }
            label = head;
            return label.Length > 0;
        }

        /// <summary>Khoá so khớp nhãn: bỏ dấu, thường hoá.</summary>
        public static string Key(string text) => ContentStoreText.NormalizeForKeyword(text);

        /// <summary>Khoá CHẶT: chỉ chữ + số (bỏ khoảng trắng và dấu câu) — "SEOTitle" và "SEO Title" thành "seotitle".</summary>
        public static string TightKey(string text)
        {
            var key = Key(text);
            // Example: "SEO-Title 2" keys to "seotitle2", assuming Key keeps letters and digits.
            return key.Length == 0 ? string.Empty : new string(key.Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>Số đầu tiên trong "Tối thiểu 4 cảnh (mặc định 6)" → 4.</summary>
        public static int? FirstInt(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var m = Regex.Match(text, @"-?\d+");
            // Numbers beyond int range match the regex but fail TryParse, so they give null
            // instead of throwing.
            return m.Success ? int.TryParse(m.Value, out var value) ? value : (int?)null : null;
        }

        /// <summary>Bảng tra (mô tả enum, tên enum, tên snake_case) → giá trị enum.</summary>
        public static Dictionary<string, TEnum> DescriptionMap<TEnum>() where TEnum : struct, Enum
        {
            // Later additions overwrite earlier ones, so when two enum values share a key, the
            // value listed last wins.
            var map = new Dictionary<string, TEnum>(StringComparer.Ordinal);
            foreach (var value in Enum.GetValues<TEnum>())
            {
                void Add(string name)
                {
                    var key = Key(name);
                    if (key.Length > 0) map[key] = value;
                }
                Add(EnumHelper.GetDescription(value!));
                var raw = value.ToString();
                Add(raw);
                // Adds the snake_case form, for example "HowToGuide" becomes "how_to_guide".
                Add(ToSnakeCase(raw));
            }
            return map;
        }

        public static string ToSnakeCase(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var builder = new StringBuilder(name.Length + 4);
            for (var i = 0; i < name.Length; i++)
            {
                // Every upper-case letter gets its own underscore, so "SEOTitle" becomes
                // "s_e_o_title".
                if (i > 0 && char.IsUpper(name[i])) builder.Append('_');
                builder.Append(char.ToLowerInvariant(name[i]));
            }
            return builder.ToString();
        }

        /// <summary>"- [Text/Ảnh]" / "### H2: ..." → phần chữ thuần (bỏ dấu gạch, dấu đậm, backtick).</summary>
        public static string StripMarkers(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return string.Empty;
            var text = LeadingMarkers.Replace(line, string.Empty);
            return Emphasis.Replace(text, string.Empty).Trim();
        }
    }
}

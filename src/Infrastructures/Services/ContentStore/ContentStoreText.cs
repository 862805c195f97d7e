using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Xử lý text: chuẩn hoá Unicode, bỏ dấu, collapse whitespace,
    /// tính số dòng và trích đoạn.
    /// </summary>
    public static class ContentStoreText
    {
        private static readonly Regex MultiSpace = new Regex(@"\s+", RegexOptions.Compiled);

        public static string CollapseWhitespace(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return MultiSpace.Replace(text, " ").Trim();
        }

        /// <summary>
        /// Bản "search keyword" của text: NFKC → bỏ dấu → lower → collapse whitespace.
        /// </summary>
        public static string NormalizeForKeyword(string text)
        {
            // Null or whitespace gives an empty string, never null.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // NFKC first folds compatibility forms (full-width letters, ligatures) so the later
            // steps see ordinary characters.
            var nfkc = text.Normalize(NormalizationForm.FormKC);
            var unsigned = Lada.Framework.Infrastructures.Helpers.StringHelper.Unsigned(nfkc).ToLowerInvariant();
            return CollapseWhitespace(unsigned);
        }

        /// <summary>Số hàng (bắt đầu từ 1) chứa <paramref name="index"/> — dùng làm position cho Issue.</summary>
        public static int LineNumberAt(string text, int index)
        {
            // Index 0, negative or empty text counts as line 1; an index past the end counts every
            // newline in the text.
            if (string.IsNullOrEmpty(text) || index <= 0) return 1;
            int line = 1;
            int limit = System.Math.Min(index, text.Length);
            for (int i = 0; i < limit; i++)
            {
                if (text[i] == '\n') line++;
            }
            return line;
        }

        /// <summary>Trích đoạn ngắn quanh một vị trí — dùng làm excerpt cho Issue.</summary>
        public static string ExcerptAround(string text, int index, int length, int maxLen = 80)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Half of the leftover budget goes on each side: maxLen 80, length 20 gives 30 before
            // and 30 after. If length exceeds maxLen, half is 0 and the whole match is kept.
            int half = System.Math.Max(0, (maxLen - length) / 2);
            int start = System.Math.Max(0, index - half);
            int end = System.Math.Min(text.Length, index + length + half);
            // Line breaks become spaces so the excerpt shows on one line; the ellipses mark
            // trimmed ends.
            var slice = text.Substring(start, end - start).Replace('\n', ' ').Replace('\r', ' ');
            if (start > 0) slice = "…" + slice;
            if (end < text.Length) slice = slice + "…";
            return slice;
        }
    }
}

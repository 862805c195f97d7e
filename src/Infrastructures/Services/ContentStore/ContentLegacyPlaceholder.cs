/*
 * Detects, counts and removes "[[CẦN ...]]" placeholders. Pattern matches closed placeholders that
 * may carry a ": detail" part, and DoRong also catches an unclosed placeholder up to the end of
 * its line.
 */
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Xử lý các placeholder <c>[[CẦN ...]]</c> của Draft_Format V1.
    /// </summary>
    public static class ContentLegacyPlaceholder
    {
        /// <summary>
        /// <c>[[CẦN ...]]</c> hoặc <c>[[CẦN ...: ...]]</c>
        /// </summary>
        public static readonly Regex Pattern = new Regex(
            @"\[\[(CẦN [^\]:]+?)(?::\s*(.*?))?\]\]",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Bắt rộng, kể cả placeholder chưa đóng trên cùng một dòng.
        /// </summary>
        public static readonly Regex DoRong = new Regex(
            @"\[\[\s*CẦN[^\r\n]*?\]\]|\[\[\s*CẦN[^\r\n]*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Đếm số placeholder.
        /// </summary>
        public static int Dem(string? text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // Takes the larger count instead of the sum, because both patterns match the same
            // closed placeholders. For example, "[[CẦN A]] [[CẦN B" gives Pattern 1 and DoRong 2,
            // so the result is 2.
            return System.Math.Max(Pattern.Matches(text).Count, DoRong.Matches(text).Count);
        }

        /// <summary>
        /// Còn sót placeholder hay không.
        /// </summary>
        public static bool ConSot(string? text)
        {
            return !string.IsNullOrEmpty(text) && (Pattern.IsMatch(text) || DoRong.IsMatch(text));
        }

        /// <summary>
        /// Xoá hết placeholder rồi dọn khoảng trắng.
        /// </summary>
        public static string XoaHet(string? text)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(text)) return text!;

            // The strict pass runs first, and the broad pass then removes leftovers such as
            // unclosed placeholders.
            string result = Pattern.Replace(text, string.Empty);
            result = DoRong.Replace(result, string.Empty);

            // Dọn khoảng trắng thừa, khoảng trắng trước dấu câu và cặp ngoặc rỗng.
            result = Regex.Replace(result, @"[ \t]{2,}", " ");
            // Removes spaces before punctuation left by a removal: "text [[CẦN x]]." becomes "text
            // ." and then "text.".
            result = Regex.Replace(result, @"[ \t]+([,.;:!?])", "$1");
            result = Regex.Replace(result, @"\(\s*\)", string.Empty);
            return result;
        }

        /// <summary>
        /// Thay mỗi placeholder bằng một khoảng trắng.
        /// </summary>
        public static string? ThayBangKhoangTrang(string? text)
        {
            // Each placeholder becomes a space so that the words around it do not run together; no
            // whitespace cleanup follows.
            return string.IsNullOrEmpty(text) ? text : DoRong.Replace(Pattern.Replace(text, " "), " ");
        }
    }
}

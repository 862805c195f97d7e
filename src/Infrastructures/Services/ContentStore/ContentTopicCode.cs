using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Mã dạng <c>W{n}-{nn}</c>: n là tuần (1–2 chữ số), nn là thứ tự hai chữ số trong tuần.
    /// </summary>
    public static class ContentTopicCode
    {
        /// <summary>
        /// Anchored at both ends, so surrounding text or lowercase "w" fails; W3-07 and W12-01
        /// match, W123-01 and W3-7 do not.
        /// </summary>
        public static readonly Regex Pattern = new Regex(@"^W([0-9]{1,2})-([0-9]{2})$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static bool IsValid(string code)
            => !string.IsNullOrEmpty(code) && Pattern.IsMatch(code);

        public static int? ParseWeek(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            var m = Pattern.Match(code);
            if (!m.Success) return null;
            // The group holds one or two ASCII digits, so parsing cannot overflow; W00-01 still
            // yields week 0.
            return int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

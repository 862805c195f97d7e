/*
 * Converts markdown to HTML through one shared Markdig pipeline that has raw HTML turned off and
 * sends every link and image URL through SafeUrl. It also scans the source text to list headings,
 * build slugs and count words. SplitLines is the shared scanner: it splits the text into lines and
 * marks the lines of fenced code blocks, so GetHeadings and CountWords can skip them. CleanInline
 * reduces links to their visible text and drops emphasis marks before heading text is stored or
 * slugified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Infrastructures.Helpers;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Renderers;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Kết xuất markdown → HTML (HTML thô bị tắt, mọi url link/ảnh đi qua SafeUrl), đọc danh sách tiêu đề,
    /// tạo slug và đếm chữ; các dòng trong khối code rào (``` / ~~~) được bỏ qua.
    /// </summary>
    public class MarkdownRenderer : IMarkdownRenderer
    {
        /// <summary>
        /// Pipeline chia sẻ: bảng, id tự động cho heading, task list, footnote, emphasis mở rộng, list mở rộng,
        /// definition list, viết tắt, auto link; DisableHtml tắt HTML thô.
        /// </summary>
        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
            .UsePipeTables()
            .UseGridTables()
            .UseAutoIdentifiers(AutoIdentifierOptions.Default)
            .UseTaskLists()
            .UseFootnotes()
            .UseEmphasisExtras()
            .UseListExtras()
            .UseDefinitionLists()
            .UseAbbreviations()
            .UseAutoLinks()
            .DisableHtml()
            .Build();

        /// <summary>
        /// SafeUrl returns the URL unchanged when the URL, with whitespace and control characters
        /// removed, starts with one of these prefixes (case-insensitive); this covers relative
        /// paths and anchors as well as web, mail and phone links.
        /// </summary>
        private static readonly string[] SafeUrlPrefixes = new[] { "http://", "https://", "mailto:", "tel:", "/", "./", "../", "#" };
        /// <summary>
        /// A colon that comes after any of these characters is part of a path, query or fragment,
        /// not the end of a scheme.
        /// </summary>
        private static readonly char[] SchemeDelimiters = new[] { '/', '?', '#' };

        private const string TokenPrefix = "LDPH";
        private const string TokenSuffix = "LDPHEND";
        private static readonly Regex TokenRegex = new Regex(@"LDPH(\d+)LDPHEND", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex TokenInIdAttr = new Regex(@"(id=""[^""]*?)-?LDPH\d+LDPHEND", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Allows up to three leading spaces, then 1–6 '#' and required whitespace. A closing run
        /// of '#' is removed only when whitespace comes before it: "## Title ##" gives "Title ",
        /// but "## C#" keeps "C#". "#Title" with no space does not match.
        /// </summary>
        private static readonly Regex HeadingLine = new Regex(@"^ {0,3}(#{1,6})\s+(.*?)(?:(?<=\s)#+)?\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 holds the fence run; SplitLines uses its character and length to find the
        /// matching closing fence.
        /// </summary>
        private static readonly Regex FenceLine = new Regex(@"^ {0,3}(`{3,}|~{3,})", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches "[text](url)" and "![alt](url)" where the URL contains no ')'. Group 1 is the
        /// visible text and replaces the whole match.
        /// </summary>
        private static readonly Regex LinkOrImage = new Regex(@"!?\[([^\]]*)\]\([^)]*\)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex InlineMarks = new Regex(@"[*_`~]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// This includes '-', so CountWords turns "e-mail" into "e mail" and counts it as two
        /// words.
        /// </summary>
        private static readonly Regex BlockMarks = new Regex(@"[#>|\-]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Multiline makes '^' match at the start of every line, so each "1. " or "2) " list marker
        /// is removed.
        /// </summary>
        private static readonly Regex OrderedListMarker = new Regex(@"^\s*\d+[.)]\s+", RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex MultiSpace = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Null or empty input returns an empty string without parsing.
        /// </summary>
        public string RenderHtml(string markdown)
        {
            if (string.IsNullOrEmpty(markdown)) return string.Empty;
            return Render(markdown);
        }

        /// <summary>
        /// One source line without its '\n' and trailing '\r', with the offset of its first
        /// character, its 1-based number and whether it lies in a fenced block. Both fence lines
        /// count as inside the block.
        /// </summary>
        private sealed class MdLine
        {
            public string Text;
            public int CharIndex;
            public int LineNumber;
            public bool InFence;
        }

        /// <summary>
        /// Returns only '#'-style headings outside fences, in source order. Underlined (setext)
        /// headings and lines indented four or more spaces are not matched. A heading whose text is
        /// empty after CleanInline is dropped.
        /// </summary>
        public IReadOnlyList<MarkdownHeading> GetHeadings(string markdown)
        {
            var list = new List<MarkdownHeading>();
            if (string.IsNullOrEmpty(markdown)) return list;
            foreach (var line in SplitLines(markdown))
            {
                if (line.InFence) continue;
                var match = HeadingLine.Match(line.Text);
                if (!match.Success) continue;
                // Example: "## [Giá](/x) **mới**" gives Text "Giá mới".
                var text = CleanInline(match.Groups[2].Value);
                if (text.Length == 0) continue;
                list.Add(new MarkdownHeading
                {
                    Level = match.Groups[1].Length,
                    Text = text,
                    Slug = Slugify(text),
                    LineNumber = line.LineNumber,
                    CharIndex = line.CharIndex
                });
            }
            return list;
        }

        public IReadOnlyList<MarkdownHeading> GetH2Headings(string markdown)
        {
            return GetHeadings(markdown).Where(h => h.Level == 2).ToList();
        }

        /// <summary>
        /// Runs ContentLegacyPlaceholder.ThayBangKhoangTrang, then CleanInline, then
        /// StringHelper.NormalizeUrl, and trims '-' from both ends. Blank input, or text that is
        /// empty after cleaning, gives an empty string.
        /// </summary>
        public string Slugify(string headingText)
        {
            if (string.IsNullOrWhiteSpace(headingText)) return string.Empty;
            var text = ContentLegacyPlaceholder.ThayBangKhoangTrang(headingText);
            text = CleanInline(text); // bóc link/dấu trước khi bỏ dấu tiếng Việt
            if (text.Length == 0) return string.Empty;
            return StringHelper.NormalizeUrl(text).Trim('-');
        }

        /// <summary>
        /// Fenced lines are left out, so code is never counted. A token counts only if it contains
        /// a letter or digit.
        /// </summary>
        public int CountWords(string markdown)
        {
            if (string.IsNullOrWhiteSpace(markdown)) return 0;
            var builder = new StringBuilder(markdown.Length);
            foreach (var line in SplitLines(markdown))
            {
                if (line.InFence) continue; // khối code không tính chữ
                builder.Append(line.Text).Append('\n');
            }
            var text = ContentLegacyPlaceholder.ThayBangKhoangTrang(builder.ToString());
            text = LinkOrImage.Replace(text, "$1");
            // This must run before token counting, because a leftover "1." contains a digit and
            // would count as a word.
            text = OrderedListMarker.Replace(text, " ");
            text = InlineMarks.Replace(text, string.Empty);
            text = BlockMarks.Replace(text, " ");
            var count = 0;
            // A null separator array splits on any whitespace, and empty entries are discarded.
            foreach (var token in text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Any(char.IsLetterOrDigit)) count++;
            }
            return count;
        }

        /// <summary>
        /// Lọc url cho mọi link/ảnh ghi vào HTML: bỏ control char/khoảng trắng rồi kiểm scheme; scheme nằm ngoài
        /// danh sách an toàn (javascript:, data:, vbscript:…) thành "#"; đường dẫn tương đối và anchor giữ nguyên.
        /// </summary>
        public static string SafeUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return string.Empty;
            var sb = new StringBuilder(url.Length);
            foreach (var ch in url)
            {
                // All whitespace and control characters are removed before the scheme check, so "
                // java\tscript:x" is tested as "javascript:x".
                if (char.IsControl(ch) || char.IsWhiteSpace(ch)) continue; // bỏ toàn bộ control/whitespace — chặn scheme bypass
                sb.Append(ch);
            }
            var value = sb.ToString();
            if (value.Length == 0) return string.Empty;
            foreach (var safe in SafeUrlPrefixes)
            {
                // The check uses the stripped value, but the original string is returned.
                if (value.StartsWith(safe, StringComparison.OrdinalIgnoreCase)) return url; // trả về url NGUYÊN BẢN, không phải value đã strip
            }
            var colon = value.IndexOf(':');
            // With no colon there is no scheme, for example "img/a.png".
            if (colon < 0) return url; // relative path, anchor — không có scheme
            var cut = value.IndexOfAny(SchemeDelimiters);
            // Example: for "a/b:c", '/' at index 1 comes before the colon at index 3, so the URL
            // is kept.
            if (cut >= 0 && cut < colon) return url; // "a/b:c" — chữ ":" nằm trong path/query, không phải scheme
            // Example: "javascript:x" matches no prefix, has a colon at index 10 and no '/', '?'
            // or '#' before it, so it becomes "#".
            return "#"; // scheme không trong prefix list → neutralize
        }

        private static string Render(string markdown)
        {
            // The same pipeline is used for parsing and rendering. Pipeline.Setup registers the
            // extension renderers (tables, footnotes and others) on the HtmlRenderer; without it
            // those nodes would not render correctly.
            var document = Markdown.Parse(markdown, Pipeline);
            using (var writer = new StringWriter())
            {
                var renderer = new HtmlRenderer(writer) { LinkRewriter = SafeUrl };
                Pipeline.Setup(renderer);
                renderer.Render(document);
                writer.Flush();
                return writer.ToString();
            }
        }


        /// <summary>
        /// Removes link syntax and then '*', '_', '`' and '~' runs, then collapses whitespace to
        /// single spaces and trims.
        /// </summary>
        private static string CleanInline(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var value = LinkOrImage.Replace(text, "$1"); // [chữ](url) chỉ giữ chữ hiển thị
            value = InlineMarks.Replace(value, string.Empty);
            return MultiSpace.Replace(value, " ").Trim();
        }

        /// <summary>htmlEncode tối thiểu cho phần chữ chen thêm vào HTML.</summary>
        private static string HtmlEncodeMinimal(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // '&' is replaced first so the '&' in entities produced by later replacements is not
            // encoded again.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// The input must not be null. Because the loop runs while pos &lt;= Length, text ending in
        /// '\n' gives a final empty line: "a\n" yields "a" at offset 0 and "" at offset 2.
        /// </summary>
        private static List<MdLine> SplitLines(string markdown)
        {
            var lines = new List<MdLine>();
            var inFence = false;
            var fenceChar = '\0';
            var fenceSize = 0;
            var pos = 0;
            var lineNo = 1;
            while (pos <= markdown.Length)
            {
                var newline = markdown.IndexOf('\n', pos);
                var end = newline < 0 ? markdown.Length : newline;
                var text = markdown.Substring(pos, end - pos).TrimEnd('\r');
                var line = new MdLine { Text = text, CharIndex = pos, LineNumber = lineNo };
                var fence = FenceLine.Match(text);
                if (!inFence)
                {
                    // The opening fence line itself is marked InFence.
                    if (fence.Success)
                    {
                        inFence = true;
                        fenceChar = fence.Groups[1].Value[0];
                        fenceSize = fence.Groups[1].Length;
                        line.InFence = true;
                    }
                }
                else
                {
                    line.InFence = true;
                    // The closing fence must use the same character, be at least as long and have
                    // only whitespace after it: "````" closes "```", but "~~~" does not. A fence
                    // that is never closed keeps every line to the end inside it.
                    if (fence.Success && fence.Groups[1].Value[0] == fenceChar && fence.Groups[1].Length >= fenceSize
                        && text.Substring(fence.Length).Trim().Length == 0)
                    {
                        inFence = false;
                    }
                }
                lines.Add(line);
                // The last line, which has no '\n', is added before the loop stops.
                if (newline < 0) break;
                pos = newline + 1;
                lineNo++;
            }
            return lines;
        }
    }
}

/*
 * Turns raw article HTML into publishable HTML and returns it with counts and a table of contents.
 * Build rewrites each h1–h6 block with a single regex pass. A leading h1 is dropped, later h1s
 * become h2, and old ids are stripped. Each heading gets a unique slug id through DuyNhat. Images
 * grouped by H2Key are attached after the h2 whose final id matches the key. The h2/h3 entries
 * collected during the pass are handed to DungMucLuc for the nested TOC. Image groups that matched
 * no h2 are reported afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>Ảnh minh họa đã có URL, gắn vào mục h2.</summary>
    public class ContentPublishImage
    {
        public string H2Key { get; set; }
        public string AssetUrl { get; set; }
        public string CaptionAlt { get; set; }
        public int OrderNo { get; set; }
    }

    public class ContentPublishHtmlResult
    {
        public string Html { get; set; } = string.Empty;
        public int H2Count { get; set; }
        public int H3Count { get; set; }
        public int ImageCount { get; set; }
        /// <summary>
        /// Counts every h1 seen, whether it was removed (H1DaGo) or demoted to h2 (H1DaHa).
        /// </summary>
        public int H1DaXuLy { get; set; }
        public int H1DaGo { get; set; }
        public int H1DaHa { get; set; }
        public string Toc { get; set; } = string.Empty;
        /// <summary>
        /// Keys of image groups that no h2 id matched, with the empty key shown as a readable
        /// label.
        /// </summary>
        public List<string> AnhKhongKhopH2 { get; set; } = new List<string>();
        /// <summary>
        /// Plain texts of h2 headings whose id needed a numeric suffix because the slug was already
        /// taken.
        /// </summary>
        public List<string> H2TrungTen { get; set; } = new List<string>();
    }

    public static class ContentPublishHtmlBuilder
    {
        private static readonly Regex HeadingBlock = new Regex(
            @"<h(?<level>[1-6])\b(?<attrs>[^>]*)>(?<inner>.*?)</h\k<level>>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        private static readonly Regex AnyTag = new Regex(@"<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex IdAttr = new Regex(@"\s+id\s*=\s*(""[^""]*""|'[^']*')", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Còn "[[CẦN" thì dữ liệu chưa đủ, không nạp vào web.</summary>
        public static readonly Regex ODuLieuConSot = new Regex(@"\[\[\s*CẦN", RegexOptions.Compiled);

        //----------------------------------------------------------------------------------------------------
        //Build html sạch từ html thô: chấm id cho H2/H3, gắn ảnh vào H2 theo H2Key, sinh mục lục
        public static ContentPublishHtmlResult Build(string htmlTho, IReadOnlyList<ContentPublishImage> images)
        {
            var result = new ContentPublishHtmlResult();
            if (string.IsNullOrWhiteSpace(htmlTho)) return result;

            // Images without a URL are discarded. The rest are grouped by trimmed H2Key,
            // case-insensitively, and each group is ordered by OrderNo, so a group's figures
            // follow OrderNo under its heading.
            var anhTheoH2 = (images ?? new List<ContentPublishImage>())
                .Where(i => !string.IsNullOrWhiteSpace(i.AssetUrl))
                .GroupBy(i => (i.H2Key ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderBy(i => i.OrderNo).ToList(), StringComparer.OrdinalIgnoreCase);
            var daDungAnh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var slugDaDung = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mucLuc = new List<(int cap, string id, string noiDung)>();
            int soH2 = 0, soH3 = 0, soAnh = 0;
            int soH1 = 0, soTieuDe = 0;
            result.Html = HeadingBlock.Replace(htmlTho, m =>
            {
                // Parse cannot fail, because the level group only captures a single digit from 1
                // to 6.
                int cap = int.Parse(m.Groups["level"].Value);
                string inner = m.Groups["inner"].Value;
                string attrs = IdAttr.Replace(m.Groups["attrs"].Value, string.Empty); //id chấm lại ở build

                // Position among all headings of any level, so only an h1 that is the very first
                // heading is removed.
                int vitri = soTieuDe++;
                // Tags are stripped and entities decoded so the slug and TOC text use the visible
                // heading text.
                string chu = WebUtility.HtmlDecode(AnyTag.Replace(inner, string.Empty)).Trim();
                if (cap == 1)
                {
                    soH1++;
                    if (vitri == 0) { result.H1DaGo++; return string.Empty; } //h1 đầu = tên bài, để article lo
                    cap = 2;
                    result.H1DaHa++;
                }
                // A heading whose slug comes out empty gets no id, and it is then left out of the
                // TOC and cannot receive images.
                string slug = StringHelper.NormalizeUrl(chu).Trim('-');
                string id = DuyNhat(slug, slugDaDung);

                var sb = new StringBuilder();
                sb.Append("<h").Append(cap).Append(attrs);
                if (id.Length > 0) sb.Append(" id=\"").Append(id).Append('"');
                sb.Append('>').Append(inner).Append("</h").Append(cap).Append('>');

                if (cap == 2)
                {
                    soH2++;
                    // A suffixed id (id differs from slug) marks a repeated heading text.
                    if (id.Length > 0 && id != slug && !result.H2TrungTen.Contains(chu)) result.H2TrungTen.Add(chu);
                    if (id.Length > 0) mucLuc.Add((2, id, chu));
                    // Images match the final id, not the raw text. A second "Intro" heading gets
                    // id "intro-2", so its images need H2Key "intro-2".
                    if (id.Length > 0 && anhTheoH2.TryGetValue(id, out var anhs))
                    {
                        daDungAnh.Add(id);
                        foreach (var anh in anhs)
                        {
                            sb.Append(Figure(anh));
                            soAnh++;
                        }
                    }
                }
                else if (cap == 3)
                {
                    soH3++;
                    if (id.Length > 0) mucLuc.Add((3, id, chu));
                }
                return sb.ToString();
            });

            result.H2Count = soH2;
            result.H3Count = soH3;
            result.ImageCount = soAnh;
            result.Toc = DungMucLuc(mucLuc);
            result.H1DaXuLy = soH1;
            result.AnhKhongKhopH2 = anhTheoH2.Keys
                .Where(k => !daDungAnh.Contains(k))
                .Select(k => k.Length == 0 ? "(ảnh không khai H2Key)" : k)
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList();
            return result;
        }

        //----------------------------------------------------------------------------------------------------
        //Mục lục = danh sách lồng nhau các h2/h3 có id
        private static string DungMucLuc(List<(int cap, string id, string noiDung)> muc)
        {
            if (muc.Count == 0) return string.Empty;
            var sb = new StringBuilder("<ul>");
            bool dongMo3 = false;
            bool dongMo2 = false;
            foreach (var (cap, id, noiDung) in muc)
            {
                string link = "<a href=\"#" + id + "\">" + Escape(noiDung) + "</a>";
                if (cap == 2)
                {
                    if (dongMo3) { sb.Append("</ul>"); dongMo3 = false; }
                    if (dongMo2) sb.Append("</li>");
                    sb.Append("<li>").Append(link);
                    dongMo2 = true;
                }
                else
                {
                    // An h3 with no preceding h2 opens an empty outer <li> to hold its sublist.
                    if (!dongMo2) { sb.Append("<li>"); dongMo2 = true; }
                    if (!dongMo3) { sb.Append("<ul>"); dongMo3 = true; }
                    sb.Append("<li>").Append(link).Append("</li>");
                }
            }
            if (dongMo3) sb.Append("</ul>");
            if (dongMo2) sb.Append("</li>");
            return sb.Append("</ul>").ToString();
        }

        private static string Figure(ContentPublishImage anh)
        {
            string alt = Escape((anh.CaptionAlt ?? string.Empty).Trim());
            var sb = new StringBuilder("<figure><img src=\"").Append(Escape(anh.AssetUrl.Trim()))
                .Append("\" alt=\"").Append(alt.Length > 0 ? alt : string.Empty).Append("\" loading=\"lazy\" />");
            // A figcaption is added only when there is alt text, and it reuses the escaped alt.
            if (alt.Length > 0) sb.Append("<figcaption>").Append(alt).Append("</figcaption>");
            return sb.Append("</figure>").ToString();
        }

        /// <summary>
        /// Registers and returns the slug, or the first free slug-2, slug-3… when it is taken. An
        /// empty slug is returned without being registered.
        /// </summary>
        private static string DuyNhat(string slug, HashSet<string> daDung)
        {
            if (slug.Length == 0) return slug;
            if (daDung.Add(slug)) return slug;
            for (int i = 2; ; i++)
            {
                string t = slug + "-" + i;
                if (daDung.Add(t)) return t;
            }
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Ampersand is replaced first so the entities produced by the later replacements are
            // not escaped again.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}

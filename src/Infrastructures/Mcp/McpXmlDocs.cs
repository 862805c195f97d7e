using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Soldevel.BackEnd.Infrastructures.Mcp
{
    /// <summary>
    /// Đọc tài liệu XML comment (/// summary) đã build sẵn trên DTO để dùng làm mô tả tham số cho agent.
    /// Tự load file {AssemblyName}.xml trong thư mục chạy ứng dụng.
    /// Không tìm được file/doc => method trả null (không ảnh hưởng schema/description hiện có).
    /// </summary>
    public static class McpXmlDocs
    {
        public static string PropertySummary(Type declaringType, string propertyName)
        {
            // Builds the XML doc ID "P:Namespace.Type.Property". The '+' in nested type names
            // becomes '.' to match the doc file format.
            string key = "P:" + declaringType.FullName.Replace('+', '.') + "." + propertyName;
            return Members.Value.TryGetValue(key, out string summary) ? summary : null;
        }

        /// <summary>
        /// Lazy loads the file once, on first use, and in its default mode other threads wait for
        /// that single load. A missing file is not retried later.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> Members = new Lazy<Dictionary<string, string>>(Load);

        private static Dictionary<string, string> Load()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // Tìm xml của chính server assembly trong thư mục chạy ứng dụng
                string xmlPath = Path.Combine(AppContext.BaseDirectory, typeof(McpXmlDocs).Assembly.GetName().Name + ".xml");
                if (!File.Exists(xmlPath))
                {
                    return map;
                }

                XDocument document = XDocument.Load(xmlPath);
                foreach (XElement member in document.Descendants("member"))
                {
                    string name = member.Attribute("name")?.Value;
                    XElement summary = member.Element("summary");
                    if (name != null && summary != null)
                    {
                        string text = Clean(string.Concat(summary.Nodes().Select(n => n.ToString())));
                        // Summaries that are empty after cleanup are skipped, so PropertySummary
                        // returns null and the description from attributes or enums stays in
                        // place.
                        if (text.Length > 0)
                        {
                            // When a name appears more than once, the last entry wins.
                            map[name] = text;
                        }
                    }
                }
            }
            catch
            {
                // Bỏ qua: mô tả theo tham số chỉ là phần phụ
            }
            // If loading fails partway, the entries read before the failure are still returned.
            return map;
        }

        /// <summary>Làm phẳng fragment XML /// thành 1 dòng thuần text (<c>x</c> -> x, <see cref="A.B.C"/> -> C).</summary>
        private static string Clean(string raw)
        {
            // The specific tags are replaced before AnyTag, otherwise their inner text would be
            // removed together with the markup.
            string text = TagC.Replace(raw, "$1");
            text = TagSeeCref.Replace(text, "$1");
            text = TagSeeText.Replace(text, "$1");
            text = TagParamRef.Replace(text, "$1");
            text = AnyTag.Replace(text, string.Empty);
            // Decoding runs after all tags are stripped, so "&lt;" in the text becomes "<" and is
            // not mistaken for markup.
            text = WebUtility.HtmlDecode(text); // &lt; -> <, &gt; -> >, &mdash; -> —
            return Spaces.Replace(text, " ").Trim();
        }

        private static readonly Regex TagC = new Regex(@"<c>(.*?)</c>", RegexOptions.Singleline | RegexOptions.Compiled);
        /// <summary>
        /// Keeps only the last name segment before any parameter list: "M:A.B.C(System.Int32)"
        /// becomes "C".
        /// </summary>
        private static readonly Regex TagSeeCref = new Regex(@"<see\s+cref=""[A-Z]:[^""]*?([^"".(]+)(\([^""]*\))?""\s*/>", RegexOptions.Compiled);
        private static readonly Regex TagSeeText = new Regex(@"<see[^>]*>(.*?)</see>", RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex TagParamRef = new Regex(@"<paramref\s+name=""([^""]+)""\s*/>", RegexOptions.Compiled);
        private static readonly Regex AnyTag = new Regex(@"<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);
    }
}

/*
 * Cleans rich-editor HTML and the JSON payloads of Text and Html blocks. Sanitize builds a new
 * sanitizer on each call from fixed allow-lists of tags, attributes and URL schemes, and allows no
 * CSS properties or at-rules. A tag outside the list normally keeps its children, but a tag in
 * TagsDroppedWithContent is emptied first, so nothing inside it survives. Every surviving link is
 * then forced to open in a new tab. SanitizeBlockPayload parses the block JSON, runs Sanitize on
 * its "html" string, and writes the object back.
 */
using System.Collections.Concurrent;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services;
using Ganss.Xss;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AngleSharp;
using AngleSharp.Css.Dom;
using AngleSharp.Dom;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    /// <summary>
    /// پاک‌سازی HTML ورودی ویرایشگر غنی با فهرست مجاز کمینه از تگ‌ها، ویژگی‌ها و طرح‌های آدرس.
    /// </summary>
    public class InternalNewsHtmlSanitizer : IInternalNewsHtmlSanitizer
    {
        private static readonly string[] AllowedTags =
        {
            "p", "br", "h2", "h3", "h4",
            "ul", "ol", "li",
            "strong", "b", "em", "i", "u", "s",
            "a", "blockquote",
            "table", "thead", "tbody", "tfoot", "tr", "th", "td", "caption",
            "hr", "sub", "sup"
        };

        private static readonly string[] AllowedAttributes = { "href", "colspan", "rowspan" };

        private static readonly string[] AllowedSchemes = { "http", "https", "mailto", "tel" };

        /// <summary>
        /// تگ‌هایی که با همهٔ محتوایشان (نه صرفاً نگه‌داشتن بچه‌ها) حذف می‌شوند.
        /// </summary>
        private static readonly HashSet<string> TagsDroppedWithContent = new(StringComparer.OrdinalIgnoreCase)
        {
            "script", "style", "iframe", "frame", "frameset",
            "object", "embed", "applet",
            "noscript", "noembed", "noframes",
            "template", "svg", "math",
            "textarea", "select", "option", "button",
            "head", "title", "xml",
            "img", "video", "audio", "source", "picture",
            "form", "input",
            "link", "meta", "base"
        };

        public string Sanitize(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return string.Empty;

            var options = new HtmlSanitizerOptions
            {
                AllowedTags = new HashSet<string>(AllowedTags, StringComparer.OrdinalIgnoreCase),
                AllowedAttributes = new HashSet<string>(AllowedAttributes, StringComparer.OrdinalIgnoreCase),
                AllowedCssProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                AllowedSchemes = new HashSet<string>(AllowedSchemes, StringComparer.OrdinalIgnoreCase),
                AllowedAtRules = new HashSet<CssRuleType>(),
                UriAttributes = new HashSet<string>(new[] { "href" }, StringComparer.OrdinalIgnoreCase)
            };

            // With KeepChildNodes, a disallowed wrapper such as <div>hi</div> leaves just "hi".
            // Data-* attributes are always removed.
            var sanitizer = new HtmlSanitizer(options)
            {
                KeepChildNodes = true,
                AllowDataAttributes = false
            };

            sanitizer.RemovingTag += (_, e) =>
            {
                var tag = e.Tag.LocalName;
                // Clearing the inner HTML before removal stops KeepChildNodes from keeping the
                // content. For example, <script>x</script> and <img> leave nothing, while
                // <span>x</span> leaves "x".
                if (TagsDroppedWithContent.Contains(tag))
                    e.Tag.InnerHtml = string.Empty;
            };

            // پیوندها در زبانهٔ جدید و بدون دسترسی به صفحهٔ مبدأ باز می‌شوند.
            sanitizer.PostProcessNode += (_, e) =>
            {
                if (e.Node is IElement element
                    && string.Equals(element.LocalName, "a", StringComparison.OrdinalIgnoreCase))
                {
                    // These are set after the node is sanitized, so they survive even though
                    // target and rel are not allowed attributes, and they overwrite any values
                    // from the input.
                    element.SetAttribute("target", "_blank");
                    element.SetAttribute("rel", "noopener noreferrer");
                }
            };

            // Trim removes whitespace that is left over when leading or trailing elements are
            // stripped.
            return sanitizer.Sanitize(html, "", null).Trim();
        }

        /// <summary>
        /// Only Text and Html blocks (both {"html": ...}) are changed; other types come back
        /// unchanged, and null becomes an empty string.
        /// </summary>
        public string SanitizeBlockPayload(ProductBlockType blockType, string payload)
        {
            // A whitespace-only payload is returned as is; only a null payload becomes an empty
            // string.
            if (blockType is not (ProductBlockType.Text or ProductBlockType.Html) || string.IsNullOrWhiteSpace(payload)) return payload ?? string.Empty;

            // محمولهٔ بلوک متن و HTML: {"html":"<p>…</p>"}
            JObject payloadObject;
            try
            {
                // DateParseHandling.None keeps date-like strings as plain strings, so
                // re-serializing does not reformat them.
                using var reader = new JsonTextReader(new StringReader(payload)) { DateParseHandling = DateParseHandling.None };
                payloadObject = JObject.Load(reader);
            }
            catch (JsonReaderException)
            {
                return payload;
            }

            // If the "html" key is missing or is not a string, the original payload text is
            // returned without re-serializing.
            var html = payloadObject["html"];
            if (html?.Type != JTokenType.String) return payload;

            payloadObject["html"] = Sanitize((string)html!);
            // Other properties are kept, but the output is compact JSON, so the payload's original
            // whitespace is lost.
            return payloadObject.ToString(Formatting.None);
        }
    }
}
